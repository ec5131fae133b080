/*
 * Merges two combinable items, returning the combined result.
 */
namespace nCrunch.Client.Model.DelayedBuild
{
    public interface ICombinable
    {
        ICombinable CombineWith(ICombinable other);
    }
}
