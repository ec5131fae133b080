/*
 * Supplies a working directory as a DirectoryPath through its Value property.
 */
namespace nCrunch.Common
{
    public interface IWorkingDirectory
    {
        IO.DirectoryPath Value { get; }
    }
}
