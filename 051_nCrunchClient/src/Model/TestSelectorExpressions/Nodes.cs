/*
 * Defines the node types of a test selector expression, a tree evaluated against each ModelTest to
 * decide whether that test matches. StructuralNode groups children joined by AND or OR and
 * combines their results left to right. Every other class is a leaf predicate over one property of
 * the test. StructuralNode also writes and reads its subtree in binary form, and measures vertical
 * space for drawing the tree. That measurement uses VisibleNodeHeight and the Parent links that
 * SetParentNodes passes down.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using nCrunch.Common;

namespace nCrunch.Client.Model.TestSelectorExpressions
{
    public static class Nodes
    {
        /// <summary>
        /// Operators[i] joins Nodes[i] and Nodes[i + 1], so n children have n - 1 operators;
        /// Evaluate, ToString and the binary format all rely on this.
        /// </summary>
        [NodeName("<nested condition>")]
        public class StructuralNode : SelectorNode
        {
            /// <summary>
            /// WriteBinaryContent stores these as ints, AND = 0 and OR = 1, so reordering the
            /// members changes how stored expressions read back.
            /// </summary>
            public enum Operator : int { AND, OR };

            public SelectorNode[] Nodes { get; set; }
            public Operator[] Operators { get; set; }

            /// <summary>
            /// Hands each child this group as its parent and recurses, so one call on the root,
            /// with the default null, links the whole tree.
            /// </summary>
            public override void SetParentNodes(StructuralNode parentNode = null)
            {
                base.SetParentNodes(parentNode);

                foreach (var node in Nodes)
                    node.SetParentNodes(this);
            }

            /// <summary>
            /// Combines results strictly left to right, with no precedence of AND over OR. A OR B
            /// AND C is computed as (A OR B) AND C, so A = true, B = false, C = false gives false.
            /// The || and &amp;&amp; short-circuit, so a child is skipped once the running result
            /// is decided. An empty Nodes array throws at Nodes[0].
            /// </summary>
            public override bool Evaluate(ModelTest test)
            {
                bool returnValue = Nodes[0].Evaluate(test);

                for (int i = 1; i < Nodes.Length; i++)
                {
                    if (Operators[i - 1] == Operator.OR)
                        returnValue = returnValue || Nodes[i].Evaluate(test);
                    else if (Operators[i - 1] == Operator.AND)
                        returnValue = returnValue && Nodes[i].Evaluate(test);
                }

                return returnValue;
            }

            /// <summary>
            /// Renders the group in parentheses with operator names between the children; nested
            /// groups add their own parentheses, as in (X OR (Y AND Z)).
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.Append("(");

                for (int i = 0; i < Nodes.Length; i++)
                {
                    if (i > 0)
                        builder.Append(" " + Operators[i - 1] + " ");

                    builder.Append(Nodes[i]); 
                }
                
                builder.Append(")");

                return builder.ToString();

            }

            /// <summary>
            /// Writes the child count, then each child through its own Write, then each operator as
            /// an int. The operator count is not stored; ReadBinaryContent takes it as count - 1,
            /// so the round trip lines up only when Operators has one fewer entry than Nodes.
            /// </summary>
            protected override void WriteBinaryContent(BinaryWriter writer)
            {
                writer.Write(Nodes.Length);

                for (int i = 0; i < Nodes.Length; i++)
                    Nodes[i].Write(writer);

                for (int i = 0; i < Operators.Length; i++)
                    writer.Write((int)Operators[i]);
            }

            /// <summary>
            /// Height of this group is its own row, plus one row per operator, plus the full height
            /// of each child; scalingFactor only reaches the children. With VisibleNodeHeight 20
            /// and two children of height 20, that is 20 + 20 + 40 = 80.
            /// </summary>
            public override int GetSpaceUsedByAllChildren(double scalingFactor)
            {
                int selfHeight = VisibleNodeHeight;

                return Nodes.Sum(n => n.GetSpaceUsedByAllChildren(scalingFactor)) + (Operators.Length * VisibleNodeHeight) + selfHeight;
            }

            /// <summary>
            /// Swaps the first child that is the same object as nodeToReplace, compared by
            /// reference, and throws if there is none; only the array slot changes, and Parent
            /// links stay as they are.
            /// </summary>
            public void ReplaceNode(SelectorNode nodeToReplace, SelectorNode replacementNode)
            {
                for (int i = 0; i < Nodes.Length; i++)
                {
                    if (ReferenceEquals(Nodes[i], nodeToReplace))
                    {
                        Nodes[i] = replacementNode;
                        return;
                    }
                }

                throw new Exception("Could not find node");
            }

            /// <summary>
            /// Gives the vertical position of childNode's top in the whole tree. It walks up the
            /// parent chain to the root, which starts at 10 * scalingFactor truncated to int, then
            /// adds each earlier sibling's height and a VisibleNodeHeight gap before each later
            /// sibling. For a root with scale 1.5, row height 20 and Nodes[0] of height 40,
            /// Nodes[1] sits at 15 + 40 + 20 = 75. A node that isn't a child yields the position
            /// past the last child.
            /// </summary>
            public int GetSpaceUsedAboveChildNode(SelectorNode childNode, double scalingFactor)
            {
                int offset = VisibleNodeHeight;

                int accumulated = Parent == null
                    ? (int)(10d * scalingFactor)
                    : Parent.GetSpaceUsedAboveChildNode(this, scalingFactor);

                for (int i = 0; i < Nodes.Length; i++)
                {
                    if (i > 0)
                        accumulated += offset;

                    if (ReferenceEquals(Nodes[i], childNode))
                        break;

                    accumulated += Nodes[i].GetSpaceUsedByAllChildren(scalingFactor);
                }

                return accumulated;
            }

            /// <summary>
            /// Reads the layout written by WriteBinaryContent: count, count children, then count -
            /// 1 operators. A count of zero makes the operator array length -1, which throws
            /// OverflowException.
            /// </summary>
            protected override void ReadBinaryContent(BinaryReader reader)
            {
                int count = reader.ReadInt32();
                Nodes = new SelectorNode[count];
                Operators = new Operator[count - 1];

                for (int i = 0; i < count; i++)
                    Nodes[i] = SelectorNode.Read(reader);

                for (int i = 0; i < count - 1; i++)
                    Operators[i] = (Operator)reader.ReadInt32();
            }
        }

        /// <summary>
        /// Most leaves come in pairs, where the second returns the exact negation of the first;
        /// ExecutesLongerThan and ExecutesShorterThan are the exception.
        /// </summary>
        public class IsFixtureTest : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.TestName.IsFixtureTest;
            }
        }

        public class IsNotFixtureTest : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.TestName.IsFixtureTest;
            }
        }

        public class HasBeenRun : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.HasRun;
            }
        }

        public class HasNotBeenRun : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.HasRun;
            }
        }

        /// <summary>
        /// HasRun is checked first, so ExecutionOutput is only read for tests that have run; a test
        /// that has never run matches IsNotPassing and IsNotFailing.
        /// </summary>
        public class IsPassing : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.HasRun && test.ExecutionOutput.IsPass;
            }
        }

        public class IsNotPassing : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.HasRun || !test.ExecutionOutput.IsPass;
            }
        }

        public class IsFailing : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.HasRun && test.ExecutionOutput.IsFail;
            }
        }

        public class IsNotFailing : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.HasRun || !test.ExecutionOutput.IsFail;
            }
        }

        public class IsImpacted : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.IsImpactedByForecast;
            }
        }

        public class IsNotImpacted : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.IsImpactedByForecast;
            }
        }

        public class IsPinned : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.IsPinned;
            }
        }

        public class IsNotPinned : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.IsPinned;
            }
        }

        /// <summary>
        /// A test counts as isolated when its discovered isolation tag is neither null nor empty.
        /// </summary>
        public class IsIsolated : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.DiscoveryData.IsolationTag.IsEmptyOrNull();
            }
        }

        public class IsNotIsolated : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.DiscoveryData.IsolationTag.IsEmptyOrNull();
            }
        }

        public class IsOutOfDate : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.IsOutOfDate.Value;
            }
        }

        public class IsNotOutOfDate : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.IsOutOfDate.Value;
            }
        }

        /// <summary>
        /// Matches the Parameter pattern against the test's long display name, using default Regex
        /// options: case-sensitive, and matching anywhere unless the pattern is anchored.
        /// </summary>
        public class FullNameMatchesRegex : FunctionalNodeWithParameter
        {
            /// <summary>
            /// The Regex is built on first use and then kept, so a later change to Parameter
            /// doesn't rebuild it; an invalid pattern throws ArgumentException on the first
            /// Evaluate.
            /// </summary>
            private Regex _regex = null;

            public Regex Regex
            {
                get
                {
                    if (_regex == null)
                        _regex = new Regex(Parameter);
                    return _regex;
                }
            }

            public override bool Evaluate(ModelTest test)
            {
                return Regex.IsMatch(test.LongDisplayName);
            }
        }

        public class FullNameDoesNotMatchRegex : FullNameMatchesRegex
        {
            public override bool Evaluate(ModelTest test)
            {
                return !base.Evaluate(test);
            }
        }

        /// <summary>
        /// Uses the same lazy regex, applied to the component's DteName.
        /// </summary>
        public class ProjectNameMatchesRegex : FunctionalNodeWithParameter
        {
            private Regex _regex = null;

            public Regex Regex
            {
                get
                {
                    if (_regex == null)
                        _regex = new Regex(Parameter);
                    return _regex;
                }
            }

            public override bool Evaluate(ModelTest test)
            {
                return Regex.IsMatch(test.ModelComponent.DteName);
            }
        }

        public class ProjectNameDoesNotMatchRegex : ProjectNameMatchesRegex
        {
            public override bool Evaluate(ModelTest test)
            {
                return !base.Evaluate(test);
            }
        }

        /// <summary>
        /// Compares the whole DteName with Parameter, ignoring case under the current culture; a
        /// partial name does not match.
        /// </summary>
        public class IsInProjectWithName : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return String.Equals(test.ModelComponent.DteName, Parameter, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        public class IsNotInProjectWithName : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return !String.Equals(test.ModelComponent.DteName, Parameter, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Checks the categories with a current-culture, case-insensitive comparer, so a parameter
        /// of Slow matches a category named slow.
        /// </summary>
        public class HasCategory : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.DiscoveryData.Categories.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public class DoesNotHaveCategory : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.DiscoveryData.Categories.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public class HasInclusiveUseOfResource : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.DiscoveryData.InclusivelyUsesResources.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public class DoesNotHaveInclusiveUseOfResource : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.DiscoveryData.InclusivelyUsesResources.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public class HasExclusiveUseOfResource : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.DiscoveryData.ExclusivelyUsesResources.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        public class DoesNotHaveExclusiveUseOfResource : FunctionalNodeWithParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return !test.DiscoveryData.ExclusivelyUsesResources.Contains(Parameter, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Compares the expected next execution time in milliseconds with Parameter, using strictly
        /// greater; a test that has never run never matches. An expected time of 150 ms matches a
        /// Parameter of 100 but not one of 150.
        /// </summary>
        [NodeName("executes longer than (ms)")]
        public class ExecutesLongerThan : FunctionalNodeWithIntParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.HasRun ? test.ExecutionOutput.ExpectedNextExecutionTime.TotalMilliseconds > Parameter : false;
            }
        }

        /// <summary>
        /// Uses strictly less, and a test that has never run always matches; a test whose expected
        /// time equals Parameter matches neither this node nor ExecutesLongerThan.
        /// </summary>
        [NodeName("executes shorter than (ms)")]
        public class ExecutesShorterThan : FunctionalNodeWithIntParameter
        {
            public override bool Evaluate(ModelTest test)
            {
                return test.HasRun ? test.ExecutionOutput.ExpectedNextExecutionTime.TotalMilliseconds < Parameter : true;
            }
        }

        /// <summary>
        /// True and False ignore the test and return their constant.
        /// </summary>
        public class True : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return true;
            }
        }

        public class False : FunctionalNode
        {
            public override bool Evaluate(ModelTest test)
            {
                return false;
            }
        }
    }


}
