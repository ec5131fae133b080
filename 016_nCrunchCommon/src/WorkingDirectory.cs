/*
 * Value is recomputed on every read. It is the directory of the assembly declaring
 * WorkingDirectory, found through AppDomainHelper.
 */
namespace nCrunch.Common
{
    public class WorkingDirectory : IWorkingDirectory
    {
        public IO.DirectoryPath Value
        {
            get { return AppDomainHelper.GetLocationOnDisk(typeof(WorkingDirectory).Assembly, true).Directory; }
        }
    }
}
