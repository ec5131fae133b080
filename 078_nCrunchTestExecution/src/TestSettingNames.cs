/*
 * Lists test setting names and maps each name to an attribute type name. For example, EnableRdi
 * becomes NCrunch.Framework.EnableRdiAttribute.
 */
using System.Linq;
using System.Reflection;

namespace nCrunch.TestExecution
{
    public static class TestSettingNames
    {
        public const string MethodDataLimit = "MethodDataLimit";
        public const string StringLengthLimit = "StringLengthLimit";
        public const string EnableRdi = "EnableRdi";
        public const string CollectControlFlow = "CollectControlFlow";
        public const string DataStorageFileSize = "DataStorageFileSize";
        public const string RestrictToString = "RestrictToString";

        public static string GetAttributeName(string settingName)
        {
            return "NCrunch.Framework." + settingName + "Attribute";
        }

        /// <summary>
        /// Reflection collects the public static string fields, so adding a constant adds its name
        /// here. Names is a string array, so the type filter keeps it out of its own list. The
        /// field names are collected, and here they equal the values.
        /// </summary>
        public static readonly string[] Names = typeof(TestSettingNames).GetFields(BindingFlags.Public | BindingFlags.Static).Where(a => a.FieldType == typeof(string)).Select(a => a.Name).ToArray();
    }
}
