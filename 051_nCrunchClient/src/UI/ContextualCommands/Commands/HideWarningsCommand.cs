/*
 * Hides selected warnings and removes selected global errors. Inside queued engine work, each
 * visible UIWarning's id is added to a hidden-warning list in client settings: the global list
 * when it has no component, otherwise that component's list. A WarningsUpdatedEvent goes out once
 * if any warning changed. The ids of the selected GlobalError objects are then passed in one batch
 * to the GlobalErrorManager. The menu label adapts to whether the selection holds warnings, errors
 * or both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class HideWarningsCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (UIWarning),
                       typeof (GlobalError),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // All returns true on an empty array, so an empty selection reads as warnings. With
            // two warnings and adjective " ", this gives "Hide warnings".
            if (contextualObjects.All(c => c is UIWarning))
                return "Hide" + adjective + "warning".PluraliseWhere(contextualObjects.Length != 1);

            if (contextualObjects.All(c => c is GlobalError))
                return "Remove" + adjective + "error".PluraliseWhere(contextualObjects.Length != 1);

            // A mixed selection pluralises both words on the total count, so one warning plus one
            // error makes both parts plural.
            return "Hide/remove" + adjective + "warning".PluraliseWhere(contextualObjects.Length != 1)
                + "/error".PluraliseWhere(contextualObjects.Length != 1);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    bool warningsUpdated = false;
                    foreach (var warning in contextualObjects.OfType<UIWarning>())
                    {
                        // Warnings that are already hidden are skipped and do not count as
                        // updates, so re-hiding them raises no event.
                        if (!warning.IsHidden)
                        {
                            // An empty component name marks a warning that belongs to no
                            // component, so its id goes to the global list.
                            if (warning.ComponentUniqueName == ComponentUniqueName.Empty)
                                hideGlobalWarning(warning);
                            else
                                hideComponentWarning(warning);

                            warningsUpdated = true;
                        }
                    }

                    // Published at most once, after the loop, however many warnings were hidden.
                    if (warningsUpdated)
                        EventRouter.Publish(new WarningsUpdatedEvent());

                    // Errors are handled after warnings, and the manager is called only when at
                    // least one error is selected.
                    string[] globalErrors = contextualObjects.OfType<GlobalError>().Select(e => e.Id).ToArray();
                    if (globalErrors.Length != 0)
                        ServiceLocator.Get<GlobalErrorManager>().RemoveErrors(globalErrors);
                });
        }

        /// <summary>
        /// Reads the global hidden list, merges in this warning's id, and writes the whole array
        /// back through the settings block with a global target.
        /// </summary>
        private static void hideGlobalWarning(UIWarning warning)
        {
            string[] warnings = addWarningToExistingWarnings(warning, ServiceLocator.Get<ClientSettings>().HiddenGlobalWarnings.Get());
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HiddenGlobalWarnings, new GlobalSettingsTarget()), warnings);
        }

        /// <summary>
        /// Resolves the model component first and uses its UniqueName both to read the current list
        /// and as the write target.
        /// </summary>
        private static void hideComponentWarning(UIWarning warning)
        {
            var modelComponent = ServiceLocator.Get<IModelDataStore>().GetModelComponent(warning.ComponentUniqueName);

            string[] warnings = ServiceLocator.Get<ClientSettings>().HiddenComponentWarnings.Get(modelComponent.UniqueName);
            warnings = addWarningToExistingWarnings(warning, warnings);

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HiddenComponentWarnings, new ComponentSettingsTarget(modelComponent.UniqueName, true)), warnings);
        }

        /// <summary>
        /// The hash set makes the merge idempotent: an existing ["3"] plus warning 3 stays ["3"],
        /// while adding warning 5 gives both ids, in no guaranteed order.
        /// </summary>
        private static string[] addWarningToExistingWarnings(UIWarning warning, string[] existingWarnings)
        {
            var result = existingWarnings.ToHashSet();
            result.Add(warning.WarningId.ToString());
            return result.ToArray();
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public int Precedence => 60;

        public Image Image => ContextualCommandResources.HideWarning;
    }
}
