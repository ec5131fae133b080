/*
 * Two-way thread classification, System or Task; System is the zero value and so the default.
 */
namespace nCrunch.Common.Threading
{
    public enum ThreadType
    {
        System,
        Task
    }
}
