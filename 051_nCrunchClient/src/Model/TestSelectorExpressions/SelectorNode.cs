/*
 * Parses textual test selector expressions into a node tree, evaluates it against tests, and
 * round-trips nodes through a binary form. A bracketed group becomes a StructuralNode of child
 * nodes joined by AND/OR operators. A name followed by a space and a quoted value becomes a
 * functional node with a string or int parameter. A bare name becomes a parameterless node. Node
 * classes are found among the nested types of Nodes and created by reflection. FromString links
 * parents after parsing, and the binary form stores the concrete type name followed by the
 * subclass's own content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Model.TestSelectorExpressions
{
    public abstract class SelectorNode
    {
        /// <summary>
        /// Name lookup for parsing ignores case, while Read uses GetNestedType with the exact name
        /// that Write stored, so only nested types of Nodes round-trip.
        /// </summary>
        private static IDictionary<string, Type> _nodeTypesByName = typeof(Nodes).GetNestedTypes().ToDictionary(t => t.Name, t => t, StringComparer.InvariantCultureIgnoreCase);

        public static int VisibleNodeHeight;
        public static int HalfVisibleNodeHeight;

        public static SelectorNode FromString(string str)
        {
            var parsed = parse(str);
            if (parsed != null)
                parsed.SetParentNodes();
            return parsed;
        }

        public Nodes.StructuralNode Parent { get; set; }

        public abstract bool Evaluate(ModelTest test);

        public int Top { get; set; }

        public abstract int GetSpaceUsedByAllChildren(double scalingFactor);

        public virtual void SetParentNodes(Nodes.StructuralNode parentNode = null)
        {
            Parent = parentNode;
        }

        private static SelectorNode parse(string str)
        {
            // Null or empty text yields no node, and FromString then returns null without setting
            // parents.
            if (str.IsEmptyOrNull())
                return null;

            if (str[0] == '(')
                return parseStructuralNode(str);

            // Outside brackets, any space means a quoted parameter follows the node name.
            if (str.Contains(' '))
                return parseFunctionalNodeWithParameter(str);

            return (SelectorNode)Activator.CreateInstance(resolveNodeType(str));
        }

        /// <summary>
        /// For input ending in 'it\'s', the quotes are stripped to it\'s and unescape turns it into
        /// it's.
        /// </summary>
        private static FunctionalNode parseFunctionalNodeWithParameter(string str)
        {
            var splitIndex = str.IndexOf(' ');
            var nodeName = str.Substring(0, splitIndex);
            var parameter = str.Substring(splitIndex + 1, str.Length - splitIndex - 1);
            if (!parameter.StartsWith("\'") || !parameter.EndsWith("\'"))
                throw new UserException("Bad parameter: " + parameter);
            parameter = parameter.Substring(1, parameter.Length - 2);

            var result = Activator.CreateInstance(resolveNodeType(nodeName)) as FunctionalNode;
            // Rejects parameters given to node types that do not take one; int parameters must
            // parse with int.TryParse.
            if (!(result is FunctionalNodeWithIntParameter) && !(result is FunctionalNodeWithParameter))
                throw new UserException("Node type takes no parameter: " + nodeName);
            if (result is FunctionalNodeWithIntParameter)
            {
                int intParameter;
                if (!int.TryParse(parameter, out intParameter))
                    throw new UserException("Bad integer parameter: " + parameter);
                ((FunctionalNodeWithIntParameter)result).Parameter = intParameter;
            }
            else
            {
                ((FunctionalNodeWithParameter)result).Parameter = unescape(parameter);
            }

            return result;
        }

        /// <summary>
        /// Strips the outer brackets, then scans character by character, tracking bracket depth,
        /// whether it is inside quotes (toggled by an unescaped quote) and whether the previous
        /// character was an escaping backslash. A nested group is parsed recursively when its
        /// bracket closes at depth 0. At depth 0, a space ends a token. For example, in (A AND B
        /// 'x') where B takes a parameter, the result is nodes A and B 'x' with one AND operator.
        /// </summary>
        private static Nodes.StructuralNode parseStructuralNode(string str)
        {
            if (!str.EndsWith(")"))
                throw new UserException("Bracket mismatch in expression");
            str = str.Substring(1, str.Length - 2);

            var nodes = new List<SelectorNode>();
            var operators = new List<Nodes.StructuralNode.Operator>();
            var sb = new StringBuilder();
            int depth = 0;
            var isEscape = false;
            var isInsideQuote = false;
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\'' && !isEscape)
                    isInsideQuote = !isInsideQuote;

                if (!isInsideQuote)
                {
                    if (str[i] == '(')
                        depth++;
                    else if (str[i] == ')')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            // The closing bracket is added by hand because the depth check below
                            // skips it at depth 0, and the recursive call needs both brackets.
                            sb.Append(str[i]);
                            nodes.Add(parseStructuralNode(sb.ToString()));
                            sb.Length = 0;
                            // The escape state is reset here because continue skips the update at
                            // the end of the loop.
                            isEscape = false;
                            continue;
                        }
                    }
                    else if (depth == 0 && str[i] == ' ' && sb.Length > 0)
                    {
                        var item = sb.ToString();
                        
                        // A parameter-taking name not yet followed by its quoted value keeps the
                        // space, so the name and parameter stay in one token.
                        if (!item.EndsWith("'") && isFunctionalNodeWithParameter(item))
                        {
                            // The space must be added here because the append below drops spaces
                            // at depth 0 outside quotes.
                            sb.Append(str[i]);
                        }
                        else
                        {
                            if (item == "OR")
                                operators.Add(Nodes.StructuralNode.Operator.OR);
                            else if (item == "AND")
                                operators.Add(Nodes.StructuralNode.Operator.AND);
                            else
                                nodes.Add(parse(item));
                            sb.Length = 0;
                        }
                    }
                }

                // Spaces that separate top-level tokens are dropped; everything inside nested
                // groups or quotes is kept.
                if (depth > 0 || str[i] != ' ' || isInsideQuote)
                    sb.Append(str[i]);

                // Only a backslash that is not itself escaped starts an escape, so a doubled
                // backslash does not escape the next character.
                isEscape = str[i] == '\\' && !isEscape;
            }

            // The last token has no trailing space, so it is parsed after the loop.
            if (sb.Length > 0)
                nodes.Add(parse(sb.ToString()));

            return new Nodes.StructuralNode { Nodes = nodes.ToArray(), Operators = operators.ToArray() };
        }

        private static bool isFunctionalNodeWithParameter(string nodeName)
        {
            var nodeType = _nodeTypesByName.TryGet(nodeName);
            if (nodeType == null)
                return false;
            return nodeType.IsSubclassOf(typeof(FunctionalNodeWithIntParameter)) || nodeType.IsSubclassOf(typeof(FunctionalNodeWithParameter));
        }

        private static Type resolveNodeType(string nodeName)
        {
            var nodeType = _nodeTypesByName.TryGet(nodeName);
            if (nodeType == null)
                throw new UserException("Unknown node type: " + nodeName);
            return nodeType;
        }

        /// <summary>
        /// Doubles backslashes and escapes quotes; unescape reverses both, so quoted parameters can
        /// contain quotes.
        /// </summary>
        protected static string escape(string str)
        {
            return str.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        protected static string unescape(string str)
        {
            return str.Replace("\\\\", "\\").Replace("\\'", "'");
        }

        /// <summary>
        /// Creates the node through its parameterless constructor from the stored type name, then
        /// lets the subclass read its content, which must mirror what its WriteBinaryContent wrote.
        /// </summary>
        public static SelectorNode Read(BinaryReader reader)
        {
            var nodeTypeName = reader.ReadString();
            var node = (SelectorNode)Activator.CreateInstance(typeof(Nodes).GetNestedType(nodeTypeName));
            node.ReadBinaryContent(reader);
            return node;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(GetType().Name);
            WriteBinaryContent(writer);
        }

        public byte[] ToBinary()
        {
            var memoryStream = new MemoryStream();
            var psr = new BinaryWriter(memoryStream);
            Write(psr);

            return memoryStream.ToArray();
        }

        public static SelectorNode FromBinary(byte[] binaryData)
        {
            // A null byte array gives a null node.
            return binaryData == null ? null : Read(new BinaryReader(new MemoryStream(binaryData)));
        }

        protected virtual void ReadBinaryContent(BinaryReader reader)
        {
        }

        protected virtual void WriteBinaryContent(BinaryWriter writer)
        {
        }

        protected SelectorNode()
        {
        }

        /// <summary>
        /// Two nodes are equal when their ToString text matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as SelectorNode;
            if (other == null)
                return false;
            return ToString() == other.ToString();
        }
    }
}
