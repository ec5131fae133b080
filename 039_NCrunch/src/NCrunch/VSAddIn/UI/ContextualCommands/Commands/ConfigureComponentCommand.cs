/*
 * Opens the component configuration tool window with the selected components chosen. The
 * configuration window service gets the selection first, and then the tool window frame is created
 * and shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.Images;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
    public class ConfigureComponentCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(UIComponent) };
        }

        public string GetDescription(object[] contextualObjects, string adjective)
        {
            // The noun is pluralised only when more than one object is in context, so one
            // component reads "component".
            return "Configure " + adjective +
                   "component".PluraliseWhere(contextualObjects.Length > 1);
        }

        public string SubmenuName
        {
            get { return null; }
        }

        public void Execute(object[] contextualObjects)
        {
            // The selection is pushed before the frame is created and shown, so the window opens
            // already holding these components.
            ServiceLocator.Get<IConfigurationWindow>().SelectComponents(contextualObjects.Cast<UIComponent>());
            IVsWindowFrame frame = ServiceLocator.Get<IVsPackageServiceProvider>().CreateComponentConfigToolWindow();
            frame.Show();
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Any non-empty selection enables the command.
            return contextualObjects.Any();
        }

        public int Precedence
        {
            get { return 41; }
        }

        public Image Image
        {
            get { return UiImages.settings; }
        }
    }
}
