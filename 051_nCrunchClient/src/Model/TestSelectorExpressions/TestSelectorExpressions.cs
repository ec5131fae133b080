/*
 * Base classes for selector nodes that evaluate one condition on a ModelTest, plus an attribute
 * that carries a node name. Nodes with a string parameter write it as a binary string and refuse
 * to write or print while it is null. Nodes with an int parameter write and read it as a 32-bit
 * integer. ToString prints the runtime type name and then the quoted parameter.
 */
using System;

namespace nCrunch.Client.Model.TestSelectorExpressions
{
    public abstract class FunctionalNode : SelectorNode
    {
        public abstract override bool Evaluate(ModelTest test);

        public override int GetSpaceUsedByAllChildren(double scalingFactor)
        {
            // Takes a fixed 26 units scaled by the factor and truncated; for example, a factor of
            // 1.5 gives 39.
            return (int)(26 * scalingFactor);
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    public abstract class FunctionalNodeWithParameter : FunctionalNode
    {
        public string Parameter { get; set; }

        public void ValidateParameter()
        {
            if ( Parameter == null )
            {
                throw new Common.UserException("Selector node '" + GetType().Name + "' requires a parameter");
            }
        }

        protected override void WriteBinaryContent(System.IO.BinaryWriter writer)
        {
            // Validating first turns a null parameter into a UserException that names the node,
            // instead of letting BinaryWriter.Write throw on null.
            ValidateParameter();

            writer.Write(Parameter);
        }

        protected override void ReadBinaryContent(System.IO.BinaryReader reader)
        {
            // No validation is done when reading, since ReadString always returns a string.
            Parameter = reader.ReadString();
        }

        public override string ToString()
        {
            ValidateParameter();

            // String parameters pass through escape before quoting, while the int form below needs
            // none.
            return GetType().Name + " '" + escape(Parameter) + "'";
        }
    }

    public abstract class FunctionalNodeWithIntParameter : FunctionalNode
    {
        public int Parameter { get; set; }

        protected override void WriteBinaryContent(System.IO.BinaryWriter writer)
        {
            writer.Write(Parameter);
        }

        protected override void ReadBinaryContent(System.IO.BinaryReader reader)
        {
            Parameter = reader.ReadInt32();
        }

        public override string ToString()
        {
            return GetType().Name + " '" + Parameter + "'";
        }
    }

    public class NodeNameAttribute : Attribute
    {
        public NodeNameAttribute(string name)
        {
            NodeName = name;
        }

        public string NodeName { get; private set; }
    }
}
