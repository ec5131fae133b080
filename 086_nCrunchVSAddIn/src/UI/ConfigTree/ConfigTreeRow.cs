/*
 * A tree grid row describing one configuration node, holding its settings target, applicable
 * directory, component name and ignored flag, all set by the constructor.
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
        /// The id goes to the base row and the description becomes Name. The image enum value is
        /// cast to its integer to select the primary image.
        /// </summary>
        public ConfigTreeRow(string description, string id, SettingsTarget settingsTarget, ConfigNodeImage image, DirectoryPath applicableDirectory, ComponentUniqueName componentUniqueName, bool isIgnored) : base(id)
        {
            SettingsTarget = settingsTarget;
            Name = description;
            PrimaryImageIndex = (int)image;
            ApplicableDirectory = applicableDirectory;
            ComponentUniqueName = componentUniqueName;
            IsIgnored = isIgnored;
        }

        [DisplayAsString(600)]
        public string Name { get; private set; }

        public ComponentUniqueName ComponentUniqueName { get; private set; }

        public object GetContextualObject() => null;
        public object ConfigObject { get; private set; }

        /// <summary>
        /// Unlike the other properties, this setter is protected, so derived rows can replace the
        /// settings target.
        /// </summary>
        public SettingsTarget SettingsTarget { get; protected set; }

        public DirectoryPath ApplicableDirectory { get; private set; }

        [UsedForFormatting]
        [Title("Is Ignored")]
        [InvisibleByDefault]
        [DisplayAsString(80, 1)]
        public bool IsIgnored { get; private set; }
    }
}
