/*
 * Declares a single yes-or-no check on a UI code member for coverage updates.
 */
namespace nCrunch.Client.Model
{
    internal interface ICoverageUpdateFilter
    {
        bool FilterCodeMemberForCoverageUpdate(UICodeMember codeMember);
    }
}
