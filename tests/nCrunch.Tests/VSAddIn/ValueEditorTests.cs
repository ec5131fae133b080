/*
 * Checks the configuration tree's input parsing at three points: the string converters behind
 * inline text editing, the list controls that turn lines into variables or file specs, and the
 * values of the build engine drop-down. Each test builds its editor piece directly, with no grid
 * around it.
 */
using System.Linq;
using nCrunch.Compiler;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown;
using Xunit;

namespace nCrunch.Tests.VSAddIn
{
    /// <summary>
    /// How the configuration tree's value editors read what the user typed before a setting is
    /// changed.
    /// </summary>
    public class ValueEditorTests
    {
        /// <summary>
        /// The cases sit at each type's limits: 4000000000 fits uint but not int, 9000000000 fits
        /// long but not uint, -1 fails uint, and only the string converter accepts empty text.
        /// </summary>
        [Theory]
        [InlineData(typeof(IntStringTypeConverter), "-12", true, -12)]
        [InlineData(typeof(IntStringTypeConverter), "1.5", false, null)]
        [InlineData(typeof(UIntStringTypeConverter), "4000000000", true, 4000000000u)]
        [InlineData(typeof(UIntStringTypeConverter), "-1", false, null)]
        [InlineData(typeof(LongStringTypeConverter), "9000000000", true, 9000000000L)]
        [InlineData(typeof(ULongStringTypeConverter), "", false, null)]
        [InlineData(typeof(StringTypeConverter), "", true, "")]
        public void InlineTextIsOnlyAcceptedWhenItConvertsToTheSettingType(System.Type converterType, string text, bool valid, object value)
        {
            var converter = (IStringTypeConverter) System.Activator.CreateInstance(converterType);

            Assert.Equal(valid, converter.IsValid(text));
            // Convert is called only on text that IsValid accepted.
            if (valid)
                Assert.Equal(value, converter.Convert(text));
        }

        [Fact]
        public void ListDialogsReadOneValuePerLineAndDropBlankLines()
        {
            using (var variables = new CustomVariablesControl())
            using (var fileSpecs = new FileSpecControl())
            {
                ((StringArrayControl) variables).Values = new[] { "Configuration=Release", "", "NoValue", "Path=a=b" };
                fileSpecs.Values = new[] { "*.dll", "", "bin\\**\\*.pdb" };

                // A line splits at its first equals sign, so Path=a=b keeps a=b as its value, and
                // a line without an equals sign gets an empty value.
                Assert.Equal(new[] { "Configuration:Release", "NoValue:", "Path:a=b" }, variables.Values.Select(v => v.VariableName + ":" + v.Value));
                Assert.Equal(new[] { "*.dll", "bin\\**\\*.pdb" }, fileSpecs.FileSpecs.Select(s => s.ToString()));

                // Null input reads back as an empty list.
                variables.Values = null;
                Assert.Empty(variables.Values);
            }
        }

        [Fact]
        public void TheBuildEngineDropDownOffersEachVisualStudioVersionOnceAndEachChoiceReadsBack()
        {
            var provider = new BuildEngineIdDropDownValueProvider();
            var vsValues = provider.GetAvailableValues(typeof(BuildEngineId)).Where(v => v.StartsWith("VS")).ToArray();

            Assert.Equal(new[] { "VS2026", "VS2022", "VS2019", "VS2017", "VS2015", "VS2013", "VS2012", "VS2010" }, vsValues);
            Assert.All(vsValues, v => Assert.True(((BuildEngineId) provider.ParseValue(typeof(BuildEngineId), v)).IsVsBuildSystem));
        }
    }
}
