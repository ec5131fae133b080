/*
 * Reads an assembly's own custom attributes and records which of eight known test-execution
 * attributes are present. The constructor walks the attributes once, setting a flag for marker
 * attributes and storing the string constructor arguments for the attributes that carry values.
 * Attributes are matched by comparing numeric type ids against ids built once in static fields.
 * The public fields then hold the assembly-level defaults.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation
{
    public class DiscoveredCilTestAssembly
    {
        private readonly CilAssembly assembly;
        public bool AssemblyMarkedWithIsolated;
        public bool AssemblyMarkedWithSerial;
        public bool AssemblyMarkedWithAtomic;
        /// <summary>
        /// The list fields start as empty arrays, so an assembly without the attribute yields an
        /// empty list rather than null. Because an array is fixed-size, calling Add on this default
        /// throws NotSupportedException.
        /// </summary>
        public IList<string> AssemblyLevelExclusiveValues = new string[0];
        public IList<string> AssemblyLevelInclusiveValues = new string[0];
        public IList<string> AssemblyLevelRequiredCapabilityValues = new string[0];
        public IList<string> AssemblyLevelCategoryValues = new string[0];
        public IList<string> AssemblyLevelDistributeByCapabilities = new string[0];

        public DiscoveredCilTestAssembly(CilAssembly assembly)
        {
            this.assembly = assembly;

            // If an attribute kind appears more than once, the later one replaces the earlier
            // list, since the fields are assigned rather than appended to. Flags are only ever set
            // to true.
            foreach (var attribute in this.assembly.AssemblyCustomAttributes)
            {
                var attributeType = attribute.ResolveAttributeType();

                // The checks run once for each entry in the resolved type's inheritance chain.
                // Each check compares the attribute's own type id, and the first match breaks out
                // of the inner loop.
                foreach (var type in attributeType.GetInheritance())
                {
                    if (attribute.GetAttributeTypeId() == _distributeByCapabilitiesAttribute)
                    {
                        AssemblyLevelDistributeByCapabilities = getAttributeConstructorValues(attribute);
                        break;
                    }
                    
                    if (attribute.GetAttributeTypeId() == _isolatedAttribute)
                    {
                        AssemblyMarkedWithIsolated = true;
                        break;
                    }
                    
                    if (attribute.GetAttributeTypeId() == _exclusiveAttribute)
                    {
                        AssemblyLevelExclusiveValues = getAttributeConstructorValues(attribute);
                        break;
                    }
                    
                    if (attribute.GetAttributeTypeId() == _inclusiveAttribute)
                    {
                        AssemblyLevelInclusiveValues = getAttributeConstructorValues(attribute);
                        break;
                    }

                    if (attribute.GetAttributeTypeId() == _requiredCapabilityAttribute)
                    {
                        AssemblyLevelRequiredCapabilityValues = getAttributeConstructorValues(attribute);
                        break;
                    }
                    
                    if (attribute.GetAttributeTypeId() == _categoryAttribute)
                    {
                        AssemblyLevelCategoryValues = getAttributeConstructorValues(attribute);
                        break;
                    }

                    if (attribute.GetAttributeTypeId() == _serialAttribute)
                    {
                        AssemblyMarkedWithSerial = true;
                        break;
                    }

                    if (attribute.GetAttributeTypeId() == _atomicAttribute)
                    {
                        AssemblyMarkedWithAtomic = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each id is generated from a namespace string and a type-name string. Static initializers
        /// run before any instance constructor, so these ids are ready when the constructor
        /// compares against them, even though they appear later in the source.
        /// </summary>
        public static readonly ulong _distributeByCapabilitiesAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.UseCapabilitiesAttribute");
        public static readonly ulong _isolatedAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.IsolatedAttribute");
        public static readonly ulong _exclusiveAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.ExclusivelyUsesAttribute");
        public static readonly ulong _requiredCapabilityAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.RequireCapabilityAttribute");
        public static readonly ulong _inclusiveAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.NonExclusivelyUsesAttribute");
        public static readonly ulong _categoryAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.CategoryAttribute");
        public static readonly ulong _serialAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.SerialAttribute");
        public static readonly ulong _atomicAttribute = CilTypeIdGenerator.GenerateTypeId("nCrunch.TestExecution", "TestExecution.AtomicAttribute");

        public List<string> getAttributeConstructorValues(CilCustomAttribute attribute)
        {
            // The initial capacity of four only presizes the list; it grows past four if there are
            // more values.
            var valueList = new List<string>(4);
            getAttributeConstructorValues(attribute, valueList);
            return valueList;
        }

        /// <summary>
        /// Appends to the caller's list, so repeated calls on the same list accumulate values. For
        /// example, constructor arguments ("Db", ["A","B"]) produce "Db", "A", "B" in that order.
        /// </summary>
        public void getAttributeConstructorValues(CilCustomAttribute attribute, List<string> values)
        {
            foreach (var args in attribute.GetValue().ConstructorArguments)
            {
                object value = args.Value;

                var categories = value as string[];
                if (categories != null)
                {
                    values.AddRange(categories);
                }
                else
                {
                    // A null argument is added as null. An argument that is neither a string array
                    // nor a string makes this cast throw InvalidCastException.
                    values.Add((string) value);
                }
            }
        }
    }
}
