/*
 * Gives the directory on disk holding the assembly that contains WorkingDirectory, looked up again
 * on each read of Value.
 */
namespace nCrunch.Common.IO
{
    public class WorkingDirectory : IWorkingDirectory
    {
        public DirectoryPath Value 
        {
            get
            {
                var assembly = ExecutionPlatform.GetAssembly(typeof(WorkingDirectory));
                return assembly.GetLocationOnDisk(true).Directory;
            }
        }
    }
}
