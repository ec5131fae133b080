/*
 * Declares each NCrunch setting as a public instance field, built from a key string, a display
 * name, a category, an optional change handler, the scopes it may be set in as SettingKind flags,
 * a default and a description. The AllSettings property finds these fields by reflection and
 * caches them as one list, so a new setting needs only a new public field here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using nCrunch.Core.Processes;

namespace nCrunch.Core.Settings
{
    public class NCrunchSettings
    {
        #region Global settings

        /// <summary>
        /// Defaults to 1 and may be set globally, per solution or per grid node. Changes go to a
        /// CheckProcessingQueueChangeHandler.
        /// </summary>
        public NonComponentSetting<uint> MaxNumberOfProcessingThreads = new NonComponentSetting<uint>("MaxNumberOfProcessingThreads",
            RobustStrings.Name_MaxNumberOfProcessingThreads, RobustStrings.Category_Performance,
            new CheckProcessingQueueChangeHandler(),
            SettingKind.Global | SettingKind.Solution | SettingKind.GridNode, 1, RobustStrings.Description_MaxNumberOfProcessingThreads);

        public NonComponentSetting<string[]> Capabilities = new NonComponentSetting<string[]>("Capabilities",
            RobustStrings.Name_Capabilities, RobustStrings.Category_Miscellaneous,
            new CheckProcessingQueueChangeHandler(),
            SettingKind.Global | SettingKind.Solution | SettingKind.GridNode, new string[] { }, RobustStrings.Description_Capabilities);

        #endregion

        #region Solution settings

        /// <summary>
        /// Only SettingKind.Solution is given, so this applies per solution. Changing it goes
        /// through an EngineResetChangeHandler.
        /// </summary>
        public NonComponentSetting<string[]> AdditionalFilesToIncludeForSolution = new NonComponentSetting<string[]>("AdditionalFilesToIncludeForSolution",
            RobustStrings.Name_AdditionalFilesToIncludeForSolution, RobustStrings.Category_Miscellaneous,
            new EngineResetChangeHandler(),
            SettingKind.Solution, new string[] { }, RobustStrings.Description_AdditionalFilesToIncludeForSolution);

        /// <summary>
        /// No change handler is passed, so null is given in its place.
        /// </summary>
        public NonComponentSetting<bool> AllowParallelTestExecution = new NonComponentSetting<bool>("AllowParallelTestExecution",
            RobustStrings.Name_AllowParallelTestExecution, RobustStrings.Category_Miscellaneous,
            null,
            SettingKind.Global | SettingKind.Solution | SettingKind.GridNode, false, RobustStrings.Description_AllowParallelTestExecution);

        #endregion

        #region Project settings

        /// <summary>
        /// Project settings use ComponentSetting and add SettingKind.Project to their scopes.
        /// </summary>
        public ComponentSetting<bool> InstrumentOutputAssembly = new ComponentSetting<bool>("InstrumentOutputAssembly",
            RobustStrings.Name_InstrumentOutputAssembly, RobustStrings.Category_Development,
            new ComponentReloadingChangeHandler(),
            SettingKind.Global | SettingKind.Solution | SettingKind.Project, true, RobustStrings.Description_InstrumentOutputAssembly);

        public ComponentSetting<int> BuildPriority = new ComponentSetting<int>("BuildPriority",
            RobustStrings.Name_BuildPriority, RobustStrings.Category_Development,
            null,
            SettingKind.Global | SettingKind.Solution | SettingKind.Project, 1000, RobustStrings.Description_BuildPriority);

        #endregion

        #region Member declaration

        /// <summary>
        /// Stays null until AllSettings is first read, and is then reused on every later read.
        /// </summary>
        private IList<ISetting> mutableAllSettings;

        public IList<ISetting> AllSettings
        {
            get
            {
                if (mutableAllSettings == null)
                {
                    mutableAllSettings = new List<ISetting>();
                    // Every public instance field is cast to ISetting, so a public field of any
                    // other type makes this cast throw.
                    foreach (var settingField in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        var setting = (ISetting)settingField.GetValue(this);
                        // Stops with a message naming the field when it was left uninitialized.
                        if (setting == null)
                            throw new Exception("Setting " + settingField.Name + " is NULL. You will need to add code for initializing the field value.");
                        mutableAllSettings.Add(setting);
                    }
                }
                return mutableAllSettings;
            }
        }

        #endregion
    }
}
