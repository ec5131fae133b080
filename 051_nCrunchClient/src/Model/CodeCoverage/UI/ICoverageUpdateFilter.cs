/*
 * Decides for each code member whether it takes part in a coverage update.
 */
namespace nCrunch.Client.Model.CodeCoverage.UI
{
    internal interface ICoverageUpdateFilter
    {
        bool FilterCodeMemberForCoverageUpdate(ModelCodeMember codeMember);
    }
}
