/*
 * Two task priorities; Low is 0, so it is the default for an unset value.
 */
namespace nCrunch.Core.Processing
{
    public enum TaskPriority
    {
        Low,
        High
    }
}
