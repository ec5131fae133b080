/*
 * Runs the data inspection listener in-process over a one-component config, logs a scope that
 * holds an int and a string, then parses the first data log file record by record. The records are
 * walked by advancing a byte position by each record's unpacked size plus its trailer, so any size
 * mismatch throws off every later read. The process id environment variables and the temp
 * directory are set up first and removed again in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
using Xunit;

namespace nCrunch.Tests.TestRuntime
{
    public unsafe class RdiLogTests
    {
        /// <summary>
        /// What instrumented code logs while a session listens must read back record by record,
        /// each record's size being its packed bytes plus the commit trailer, as the engine's
        /// reader walks the log.
        /// </summary>
        [Fact]
        public void LoggedScopeAndValuesReadBackFromTheDataLog()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var logDirectory = Path.Combine(root, "session");
            // Both process-id variables are set to this process before the listener starts, and
            // they are cleared again afterwards.
            Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", Process.GetCurrentProcess().Id.ToString());
            Environment.SetEnvironmentVariable(SharedMemoryExecutionDataRecorder.HostProcessIdEnvironmentVariableName, Process.GetCurrentProcess().Id.ToString());
            try
            {
                RdiEventListener.StartListening(logDirectory, Guid.NewGuid().ToString(), createConfig(root), new Dictionary<string, string>(), RdiWriterPosition.Default, null, new EmptyStrategyProvider());

                long frameStart = 0;
                // frameStart comes back as the file pointer where the scope began, and it is
                // handed back on exit.
                var frameIndex = RdiEventListener.NCrunchLogOuterScopeEntry(1, 1, ref frameStart);
                RdiEventListener.NCrunchLogInt(42, 1, 1);
                Assert.Equal("hello", RdiEventListener.NCrunchLogWithReturnString("hello", 1, 2));
                RdiEventListener.NCrunchLogOuterScopeExit(1, 1, frameIndex, frameStart);
                RdiEventListener.StopListening();

                // The first scope frame of the session gets index 1.
                Assert.Equal(1u, frameIndex);
                var fieldLimits = RdiFieldLimits.Load(logDirectory);
                var log = File.ReadAllBytes(Path.Combine(logDirectory, RdiSession.DataLogFileNamePrefix) + "1.bin");
                fixed (byte* data = log)
                {
                    var position = 0;

                    var unpacker = new UnsafeBitUnpacker(data + position);
                    Assert.Equal(RdiDataLogRecordType.OuterScopeEntry, (RdiDataLogRecordType)unpacker.UnpackBits(fieldLimits.RecordTypeBitCount));
                    Assert.Equal(1u, RdiScopeLogDataRecord.Read(unpacker, fieldLimits, RdiDataLogRecordType.OuterScopeEntry).ScopeFrameIndex);
                    Assert.Equal(0, RdiScopeCallerIdRecord.Read(unpacker, fieldLimits).ComponentMappingId);
                    // The scope began at offset 0 of log file 1.
                    Assert.Equal(RdiFilePointer.FromInt64(frameStart), new RdiFilePointer(1, 0));
                    // GetFullPackagedRecordSize adds the commit trailer to the packed bytes, which
                    // gives the position where the next record starts.
                    position += (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);

                    foreach (var expectedDataPoint in new uint[] { 1, 2 })
                    {
                        unpacker = new UnsafeBitUnpacker(data + position);
                        Assert.Equal(RdiDataLogRecordType.DataPoint, (RdiDataLogRecordType)unpacker.UnpackBits(fieldLimits.RecordTypeBitCount));
                        Assert.Equal(expectedDataPoint, RdiDataPointLogDataRecord.Read(unpacker, fieldLimits).DataPointTransientId);
                        // A data point's value follows the bit-packed header as plain binary, so
                        // its bytes also count toward the record size below.
                        var reader = unpacker.ToBinaryReader();
                        if (expectedDataPoint == 1)
                            Assert.Equal(42, reader.ReadInt32());
                        else
                            Assert.Equal("hello", reader.ReadByte() == 0 ? reader.ReadString() : null);
                        position += (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)(unpacker.TotalBytesUnpacked + reader.TotalBytesRead));
                    }

                    unpacker = new UnsafeBitUnpacker(data + position);
                    Assert.Equal(RdiDataLogRecordType.OuterScopeExit, (RdiDataLogRecordType)unpacker.UnpackBits(fieldLimits.RecordTypeBitCount));
                    Assert.Equal(new RdiFilePointer(1, 0), RdiScopeLogDataRecord.Read(unpacker, fieldLimits, RdiDataLogRecordType.OuterScopeExit).ExitingScopeFrameStartPosition);
                    position += (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);

                    // After the exit record, the position reached must equal the point where the
                    // writer will put its next record.
                    Assert.Equal(new RdiFilePointer(1, (uint)position), RdiEventListener.WriterPosition.DataLogPosition);
                }
            }
            finally
            {
                // Stopping again covers the case of an assertion failing while the listener was
                // still running.
                RdiEventListener.StopListening();
                Directory.Delete(root, true);
                Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", null);
                Environment.SetEnvironmentVariable(SharedMemoryExecutionDataRecorder.HostProcessIdEnvironmentVariableName, null);
            }
        }

        /// <summary>
        /// Builds one component, id 1, with one scope and two data points. Both data points are
        /// mapped to outer scope 1, and RDI is switched on for component 1 only.
        /// </summary>
        private static RdiRuntimeConfig createConfig(string storageRoot)
        {
            var elementCounts = new ComponentElementCounts(new Dictionary<int, RdiComponentElementCount>
            {
                { 1, new RdiComponentElementCount { ComponentMappingId = 1, ScopeCount = 1, DataPointCount = 2, CoverageMarkerCount = 10 } }
            });
            // With a 4096-byte log file, all four records land in file 1, which is the only file
            // read back.
            var config = new RdiRuntimeConfig
            {
                RdiLogFileSize = 4096,
                RdiCacheSize = 16,
                StorageStateRootPath = storageRoot,
                ScopeDataLimit = new RdiHierachicalSetting<uint>(1),
                StringLengthLimit = new RdiHierachicalSetting<uint>(1),
                EnableRdi = new RdiHierachicalSetting<bool?>(1),
                ElementCounts = elementCounts,
                ScopeTransientIdMap = new RdiScopeTransientIdMap(elementCounts)
            };
            config.EnableRdi.SetValueForComponent(1, true);
            config.ScopeTransientIdMap.SetOuterScopeTransientIdForDataPoint(1, 1, 1);
            config.ScopeTransientIdMap.SetOuterScopeTransientIdForDataPoint(1, 2, 1);
            return config;
        }

        /// <summary>
        /// Supplies a type handling dictionary with no entries, laid out at whatever memory
        /// position the listener gives it.
        /// </summary>
        private class EmptyStrategyProvider : IRdiTypeHandlingStrategyProvider
        {
            public RdiTypeHandlingStrategyDictionary MapToDictionaryInMemory(byte* memoryPosition)
            {
                return new RdiTypeHandlingStrategyDictionary(memoryPosition, 0);
            }

            public int GetDictionarySizeInMemory()
            {
                return RdiTypeHandlingStrategyDictionary.GetSizeInMemory(0);
            }
        }
    }
}
