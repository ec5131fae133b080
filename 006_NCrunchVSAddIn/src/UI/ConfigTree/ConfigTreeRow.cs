/*
 * Represents one node of the configuration tree grid. It pairs a settings scope (global, solution
 * or project) with its display name, icon, applicable directory, component name and ignore flag,
 * all set at construction.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class ConfigTreeRow : TreeGridRow
    {
        /// <summary>
        /// The id goes to the base row. The synchroniser builds ids so that they stay stable across
        /// rebuilds, and it matches them to carry expansion state over.
        /// </summary>
        public ConfigTreeRow(
            string description,
            string id,
            SettingsTarget settingsTarget,
            ConfigNodeImage image,
            DirectoryPath applicableDirectory,
            ComponentUniqueName componentUniqueName,
            bool isIgnored) : base(id)
        {
            SettingsTarget = settingsTarget;
            Name = description;
            // The enum value is cast to int and used directly as the image index, so the numeric
            // values of ConfigNodeImage serve as the indexes.
            PrimaryImageIndex = (int) image;
            ApplicableDirectory = applicableDirectory;
            ComponentUniqueName = componentUniqueName;
            IsIgnored = isIgnored;
        }

        [DisplayAsString(600, 0)]
        public string Name { get; }

        public ComponentUniqueName ComponentUniqueName { get; }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public object GetContextualObject()
        {
            return null;
        }

        public object ConfigObject { get; }
        public SettingsTarget SettingsTarget { get; protected set; }
        public DirectoryPath ApplicableDirectory { get; }

        [DisplayAsString(80, 1)]
        [InvisibleByDefault]
        [UsedForFormatting]
        [Title("Is Ignored")]
        public bool IsIgnored { get; }
    }
}
