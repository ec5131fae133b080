/*
 * A coverage point for one line of one code member under one test, carrying an unsigned execution
 * time that can be changed after construction.
 */
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Line
{
    public class LineCoveragePoint : CoveragePoint, IVisibleLineCoveragePoint
    {
        /// <summary>
        /// Mutable so LineCoveragePointDecoder.TryUpdateCoveragePoint can change it in place;
        /// LineCoverageIndex stores zero as a single bit.
        /// </summary>
        public uint ExecutionTime;

        public LineCoveragePoint(ModelTest test, ModelCodeMember codeMember, int lineIndex, uint executionTime) : base(test, codeMember, lineIndex)
        {
            ExecutionTime = executionTime;
        }

        /// <summary>
        /// Points are equal only when test, member and line are the same references or values and
        /// the execution times also match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as LineCoveragePoint;
            if (other == null)
            {
                return false;
            }

            return other.Test == Test && other.CodeMember == CodeMember && other.LineIndex == LineIndex && other.ExecutionTime == ExecutionTime;
        }

        public uint GetExecutionTime()
        {
            return ExecutionTime;
        }

        public ModelTest GetTest()
        {
            return Test;
        }
    }
}
