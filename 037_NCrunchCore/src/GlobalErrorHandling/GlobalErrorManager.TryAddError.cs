using nCrunch.Common;

namespace nCrunch.Core.GlobalErrorHandling
{
    public partial class GlobalErrorManager
    {
        /// <summary>
        /// Adds the error to the registered manager; where no manager is registered (a process that
        /// shows no global errors) the error is dropped.
        /// </summary>
        public static void TryAddError(string name, string text)
        {
            var manager = ServiceLocator.TryGet<GlobalErrorManager>();
            if (manager != null)
                manager.AddError(new GlobalError(name, text));
        }
    }
}
