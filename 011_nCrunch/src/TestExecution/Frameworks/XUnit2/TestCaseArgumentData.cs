/*
 * Moves a test case's argument array to and from a test's framework metadata as Base64 text of
 * XUnitBinarySerializer output under the "Arguments" key. One constructor decodes that entry, the
 * other takes arguments directly, and StoreInTest writes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common.Containers;
using nCrunch.Module.XUnit2;

namespace nCrunch.TestExecution.Frameworks.XUnit2
{
    public class TestCaseArgumentData
    {
        private const string _metadataKey = "Arguments";
        private object[] _arguments;

        public TestCaseArgumentData(IDictionary<string, string> frameworkMetadata)
        {
            string serializedData = frameworkMetadata.TryGet(_metadataKey);
            // With no entry, _arguments stays null, so Arguments returns null and StoreInTest
            // stores nothing.
            if (serializedData != null)
                using (var stream = new MemoryStream(Convert.FromBase64String(serializedData)))
                    _arguments = (object[]) XUnitBinarySerializer.Deserialize(stream);
        }

        public TestCaseArgumentData(object[] arguments) {
            _arguments = arguments;
        }

        public void StoreInTest(FrameworkTest test)
        {
            if (_arguments != null)
            {
                using (var stream = new MemoryStream())
                {
                    XUnitBinarySerializer.Serialize(stream, _arguments);
                    string serializedData = Convert.ToBase64String(stream.ToArray());
                    // Indexer assignment replaces any earlier entry under this key.
                    test.FrameworkMetadata[_metadataKey] = serializedData;
                }
            }
        }

        public object[] Arguments => _arguments;
    }
}
