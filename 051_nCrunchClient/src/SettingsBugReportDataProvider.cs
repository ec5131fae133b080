/*
 * Produces two bug-report text entries. "Settings" lists the raw values of session, persisted and
 * Me-kind settings. "SettingsSnapshotComponents" lists, for each snapshot component, its own
 * settings followed by its shared settings. Every setting is written as name = 'value'. If the
 * value is a non-string collection, each non-null item follows on its own indented line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.Client
{
    public class SettingsBugReportDataProvider : IBugReportDataProvider
    {
        public IDictionary<string, string> GetBugReportEntries()
        {
            var entries = new Dictionary<string, string>();

            StringBuilder reportWriter = new StringBuilder();
            reportWriter.AppendLine("Dumping raw settings.");

            SettingsEngine settingsEngine = ServiceLocator.Get<SettingsEngine>();

            foreach (ISetting setting in settingsEngine.GetSettingsOfKind(SettingKind.Session | SettingKind.Persisted | SettingKind.Me))
            {
                // Settings with an empty or null name are left out of the dump.
                if (setting.Name.IsEmptyOrNull())
                    continue;

                object value = settingsEngine.GetSettingValue(setting, true);
                writeSetting(reportWriter, setting, value);
            }

            entries.Add("Settings", reportWriter.ToString());

            // A new builder, so the second entry holds only the component dumps.
            reportWriter = new StringBuilder();

            foreach (SnapshotComponent component in ServiceLocator.Get<ISnapshot>().SnapshotComponents)
            {
                reportWriter.AppendLine();
                reportWriter.AppendLine("Dumping settings for: " + component.UniqueName);
                // Each component is dumped twice, with the flag false and then true. The target's
                // Kind selects which settings are listed, and values come from
                // IClientSettingsBlock for that specific target.
                dumpSettingsForTarget(settingsEngine, new ComponentSettingsTarget(component.UniqueName, false), reportWriter);

                reportWriter.AppendLine();
                reportWriter.AppendLine("Dumping shared settings for: " + component.UniqueName);
                dumpSettingsForTarget(settingsEngine, new ComponentSettingsTarget(component.UniqueName, true), reportWriter);
            }

            entries.Add("SettingsSnapshotComponents", reportWriter.ToString());

            return entries;
        }

        private static void dumpSettingsForTarget(SettingsEngine settingsEngine, ComponentSettingsTarget settingsTarget, StringBuilder reportWriter)
        {
            foreach (ISetting setting in settingsEngine.GetSettingsOfKind(settingsTarget.Kind))
            {
                object value = ServiceLocator.Get<IClientSettingsBlock>().GetSelectedSettingValue(new TargetedSetting(setting, settingsTarget));
                writeSetting(reportWriter, setting, value);
            }
        }

        /// <summary>
        /// For example, a list value of "a", null, "b" produces the name line, then "      a" and "
        /// b"; the null item is skipped.
        /// </summary>
        private static void writeSetting(StringBuilder reportWriter, ISetting setting, object value)
        {
            reportWriter.AppendLine(setting.Name + " = '" + value.ToStringWithNullTolerance() + "'");
            writeEnumerableSettingValues(reportWriter, value);
        }

        private static void writeEnumerableSettingValues(StringBuilder reportWriter, object value)
        {
            // Strings are themselves enumerable, so they are excluded here; otherwise a text value
            // would also be written out one character per line.
            if (value == null || value is string)
                return;

            var enumerable = value as IEnumerable;
            if (enumerable == null)
                return;

            foreach (object o in enumerable)
            {
                if (o != null)
                    reportWriter.AppendLine("      " + o);
            }
        }
    }
}
