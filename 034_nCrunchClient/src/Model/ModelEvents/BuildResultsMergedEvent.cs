/*
 * Routed event carrying the UIComponent whose build results were merged; its summary is the
 * component's DteName.
 */
using nCrunch.Common;

namespace nCrunch.Client.Model.ModelEvents
{
    public class BuildResultsMergedEvent : RoutedEvent
    {
        private UIComponent component;

        public UIComponent Component
        {
            get { return component; }
        }

        /// <summary>
        /// Private, so no code outside this class can set the component.
        /// </summary>
        private void SetComponent(UIComponent value)
        {
            component = value;
        }

        protected override string GetEventSummary()
        {
            return Component.DteName;
        }
    }
}
