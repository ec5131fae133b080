/*
 * Binds DataAwareWindow to ProcessingQueueSynchroniser, adding no members of its own.
 */
using nCrunch.Client.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
    public class ProcessingQueueWindowBase : DataAwareWindow<ProcessingQueueSynchroniser>
    {
    }
}
