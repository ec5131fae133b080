/*
 * Finds the method whose function pointer a compiler-generated class stores into a given field.
 * FindMethodForField first scans that class's compiler-generated methods for a store to the field
 * and takes the name of the nearest earlier ldftn target. It then looks that name up on the class
 * and, failing that, on its compiler-generated nested types. It returns null when there is no
 * store or no match.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal sealed partial class CecilMethodResolver
{
    private readonly TypeDefinition compilerGeneratedClass;
    private ReflectedAssembly reflectedAssembly;

    public CecilMethodResolver(ReflectedAssembly reflectedAssembly, TypeDefinition compilerGeneratedClass)
    {
        this.reflectedAssembly = reflectedAssembly;
        this.compilerGeneratedClass = compilerGeneratedClass;
    }

    private static readonly string CompilerGeneratedCode = typeof (CompilerGeneratedAttribute).FullName;
    
    public CecilMethod FindMethodForField(FieldDefinition field)
    {
        var fieldBackingMethod = FindBackingMethodName(field);

        if (fieldBackingMethod != null)
        {
            // The class's own methods are checked before its nested types, so a same-named method
            // on the class wins.
            var cecilMethod = FindBackingMethod(compilerGeneratedClass, fieldBackingMethod);
            if (cecilMethod != null)
                return cecilMethod;

            if (compilerGeneratedClass.NestedTypes.Count > 0)
                foreach (var nestedType in compilerGeneratedClass.NestedTypes.Where(t => t.CustomAttributes.Any(IsCompilerGenerated)))
                {
                    cecilMethod = FindBackingMethod(nestedType, fieldBackingMethod);
                    if (cecilMethod != null)
                        return cecilMethod;
                }
        }

        return null;
    }

    private CecilMethod FindBackingMethod(TypeDefinition typeDefinition, string backingMethodName)
    {
        var methodDefinition = typeDefinition.Methods.FirstOrDefault(method => method.Name == backingMethodName);
        // Only the first method with that name is checked; if its body has no scope, the result is
        // null and no later overload is tried.
        if (methodDefinition != null && methodDefinition.Body.Scope != null)
            return new CecilMethod(reflectedAssembly, methodDefinition);

        return null;
    }

    private string FindBackingMethodName(FieldDefinition field)
    {
        string backingMethodName = null;
        // The first compiler-generated method, in declaration order, that stores a function
        // pointer into the field decides the name.
        foreach (var method in compilerGeneratedClass.Methods.Where(IsCompilerGenerated))
        {
            backingMethodName = FindBackingMethodName(method, field);
            if (backingMethodName != null)
                return backingMethodName;
        }
        return null;
    }

    private static string FindBackingMethodName(MethodDefinition method, FieldDefinition field)
    {
        Instruction lastFunctionReference = null;
        // lastFunctionReference is never reset, so a store pairs with the latest earlier ldftn,
        // e.g. ldftn A, stfld other, stfld field yields A.
        for (var i = 1; i < method.Body.Instructions.Count; i++)
        {
            var instruction = method.Body.Instructions[i];

            if (instruction.OpCode == OpCodes.Ldftn)
                lastFunctionReference = instruction;

            if (IsAssigningField(instruction, field.Name))
            {
                if (lastFunctionReference != null)
                    return ((MethodReference) lastFunctionReference.Operand).Name;
            }
        }
        return null;
    }

    private static bool IsAssigningField(Instruction instruction, string fieldName)
    {
        // The field is matched by name alone; its declaring type is not compared.
        if (instruction.OpCode == OpCodes.Stfld && instruction.Operand is FieldReference && ((FieldReference) instruction.Operand).Name == fieldName)
            return true;
        return false;
    }
}
