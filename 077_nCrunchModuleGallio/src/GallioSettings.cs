/*
 * Declares one component setting that chooses how Gallio tests are found, and hands it to the
 * settings engine through GetSettingsToRegisterWithEngine.
 */
using nCrunch.Common;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;

namespace nCrunch.Module.Gallio
{
    public class GallioSettings : ISettingsProvider
    {
        /// <summary>
        /// Declared with the Project and Agent setting kinds and a default of Dynamic. A
        /// ComponentReloadingChangeHandler handles changes to it. This static instance is the one
        /// the utilisation-type identifier reads back.
        /// </summary>
        public static ComponentSetting<TestFrameworkUtilisationType> FrameworkUtilisationTypeForGallio = new ComponentSetting<TestFrameworkUtilisationType>
            (
                "FrameworkUtilisationTypeForGallio",
                "Framework utilisation type for Gallio/Xunit v1",
                "Test Frameworks",
                new ComponentReloadingChangeHandler(),
                SettingKind.Project,
                SettingKind.Agent,
                TestFrameworkUtilisationType.Dynamic,
                "Set to StaticAnalysis if NCrunch is to search for Gallio tests using static analysis of compiled assemblies (which is faster), otherwise NCrunch will use dynamic analysis (which has better compatibility but is much slower)."
            );


        public System.Collections.Generic.IList<ISetting> GetSettingsToRegisterWithEngine()
        {
            return new ISetting[]
                    {
                        FrameworkUtilisationTypeForGallio
                    };
        }
    }
}
