/*
 * Base for dockable windows that announce their lifecycle: opening publishes the window type with
 * its default sort order, closing publishes a closed event and then clears data, and sort changes
 * are published per window type.
 */
using System.Collections.Generic;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.DataAwareSynchronisation
{
    public class DataAwareWindow : DockableWindow
    {
        public override void OnOpen()
        {
            base.OnOpen();

            nCrunch.Common.EventRouter.Publish(DataAwareWindowOpenedEvent.CreateForWindow(GetType(), GetDefaultDataSortOrder()));
        }

        public override void OnClose()
        {
            base.OnClose();
            nCrunch.Common.EventRouter.Publish(DataAwareWindowClosedEvent.CreateForWindow(GetType()));

            ClearData();
        }

        protected void OnSortOrderChanged(IList<DataSortDirective> dataSortOrder)
        {
            nCrunch.Common.EventRouter.Publish(DataAwareWindowDataSortOrderChangedEvent.CreateForWindow(GetType(), dataSortOrder));  
        }

        protected virtual void ClearData()
        {
        }

        /// <summary>
        /// Null unless a subclass supplies an order; it travels with the opened event.
        /// </summary>
        protected virtual IList<DataSortDirective> GetDefaultDataSortOrder()
        {
            return null;
        }
    }
}
