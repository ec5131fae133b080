/*
 * Indexes coverage by code member and line. Members and their lines are added or removed, tests
 * are removed, and MapLines remaps a member's lines through a DocumentLineMap.
 */
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public interface ICoverageIndex
    {
        void RemoveTest(ModelTest test);
        void AddCodeMember(ModelCodeMember memberId, int numberOfLines);
        void RemoveCodeMember(ModelCodeMember codeMemberId);
        void MapLines(ModelCodeMember member, DocumentLineMap lineMap);
        void AddLineToCodeMember(ModelCodeMember member, int lineIndex);
        void RemoveLineFromCodeMember(ModelCodeMember member, int lineIndex);
    }
}
