/*
 * Supplies EditorWindowLineTracker objects so callers don't construct them directly.
 */
namespace nCrunch.Client
{
    public interface IEditorWindowLineTrackerFactory
    {
        EditorWindowLineTracker Create();
    }
}
