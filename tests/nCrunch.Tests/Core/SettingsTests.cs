/*
 * Exercises how SettingsEngine orders blocks, how a grid node block saves a list setting through
 * the registry wrapper, and how the grid node's command-line block parses values. Each test resets
 * the shared ServiceLocator, registers a fresh engine with CoreSettings attached, and resets the
 * locator again on Dispose. The ServiceLocator collection keeps these tests from running in
 * parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Settings;
using Xunit;

namespace nCrunch.Tests.Core
{
    [Collection("ServiceLocator")]
    public class SettingsTests : IDisposable
    {
        private readonly SettingsEngine _engine = new SettingsEngine();
        private readonly CoreSettings _settings = new CoreSettings();

        public SettingsTests()
        {
            ServiceLocator.Reset();
            ServiceLocator.Instance.AddInstance(_engine);
            _engine.AddSettingsContainers(_settings);
        }

        public void Dispose()
        {
            ServiceLocator.Reset();
        }

        private static HardCodedSettingsBlock block(uint maxThreads)
        {
            return new HardCodedSettingsBlock(new Dictionary<string, object> { { "MaxNumberOfProcessingThreads", maxThreads } });
        }

        [Fact]
        public void TheFirstBlockDeclaringAValueWinsAndPriorityBlocksComeFirst()
        {
            var setting = _settings.MaxNumberOfProcessingThreads;
            // While no block declares the setting, it reads as its default and counts as
            // undeclared.
            Assert.Equal(CoreSettings.DefaultMaxNumberOfProcessingThreads, _engine.GetSettingValue(setting));
            Assert.False(_engine.SettingHasValueDeclared(setting));

            // The empty block is passed over, and of 4 and 6 the one added first, 4, wins.
            _engine.AddSettingsBlockToEngine(new HardCodedSettingsBlock(new Dictionary<string, object>()));
            _engine.AddSettingsBlockToEngine(block(4));
            _engine.AddSettingsBlockToEngine(block(6));
            Assert.Equal(4u, _engine.GetSettingValue(setting));
            Assert.True(_engine.SettingHasValueDeclared(setting));

            // A priority block is searched before every added block, so 8 replaces 4.
            _engine.InsertPrioritySettingsBlockToEngine(block(8));
            Assert.Equal(8u, setting.Get());
        }

        /// <summary>
        /// Keyed by value name alone, with the path ignored; reading a name that is absent throws
        /// KeyNotFoundException.
        /// </summary>
        private class MemoryRegistry : IRegistryWrapper
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            public void WriteStringToLocalMachine(string path, string valueName, string value) => Values[valueName] = value;
            public string ReadStringFromLocalMachine(string path, string valueName) => Values[valueName];
            public string[] GetValueNamesFromLocalMachine(string path) => new List<string>(Values.Keys).ToArray();
        }

        [Fact]
        public void AGridNodeBlockSavesAListSettingAsItsValues()
        {
            var registry = new MemoryRegistry();
            ServiceLocator.Instance.AddInstance<IRegistryWrapper>(registry);
            var block = new GridNodeSettingsBlock();
            block.SetSettingValue(new NonComponentSetting<string[]>("Tags"), new[] { "fast", "gpu" });

            block.Save();

            // The array is saved as one string, with its items joined by semicolons.
            Assert.Equal("fast;gpu", registry.Values["Tags"]);
        }

        /// <summary>
        /// Names match without case and the later pair wins, so 5 then 7 gives 7; a word without a
        /// dash is passed over; -default gives 1 over the block's 4.
        /// </summary>
        [Theory]
        [InlineData(new[] { "-MaxNumberOfProcessingThreads", "3" }, 3u)]
        [InlineData(new[] { "stray", "-maxnumberofprocessingthreads", "5", "-MaxNumberOfProcessingThreads", "7" }, 7u)]
        [InlineData(new[] { "-default", "MaxNumberOfProcessingThreads" }, 1u)]
        public void CommandLineValuesOverrideTheConfiguredOnes(string[] commandLine, uint expected)
        {
            _engine.AddSettingsBlockToEngine(block(4));
            // Inserted as a priority block so the command line overrides the block holding 4.
            _engine.InsertPrioritySettingsBlockToEngine(CommandLineParameterSettingsBlock.CreateForGridNode(commandLine));

            Assert.Equal(expected, _settings.MaxNumberOfProcessingThreads.Get());
        }

        [Theory]
        [InlineData("-NoSuchSetting", "1")]
        [InlineData("-MaxNumberOfProcessingThreads", "many")]
        [InlineData("-MaxNumberOfProcessingThreads", null)]
        [InlineData("-default", "NoSuchSetting")]
        public void BadCommandLineSettingsAreRejected(string name, string value)
        {
            // Null stands for a setting name with no value after it.
            var commandLine = value == null ? new[] { name } : new[] { name, value };

            Assert.Throws<UserException>(() => CommandLineParameterSettingsBlock.CreateForGridNode(commandLine));
        }
    }
}
