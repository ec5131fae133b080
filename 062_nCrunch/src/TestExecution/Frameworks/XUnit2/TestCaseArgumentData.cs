/*
 * Moves an xUnit test case's argument array to and from a framework test's string metadata, stored
 * under the "Arguments" key as base64 text of XUnitBinarySerializer output. One constructor
 * decodes the array from metadata, the other wraps an array already in memory, and StoreInTest
 * encodes it back.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Module.XUnit2;
using nCrunch.TestExecution;

namespace nCrunch.TestExecution.Frameworks.XUnit2
{
    public class TestCaseArgumentData
    {
        private const string _metadataKey = "Arguments";
        private object[] _arguments;

        public TestCaseArgumentData(IDictionary<string, string> frameworkMetadata)
        {
            // When the key is absent, _arguments stays null and Arguments returns null.
            var encodedArguments = frameworkMetadata.TryGet(_metadataKey);
            if (encodedArguments != null)
            {
                using (var inputBuffer = new BufferStream(Convert.FromBase64String(encodedArguments)))
                    _arguments = (object[]) XUnitBinarySerializer.Deserialize(inputBuffer);
            }
        }

        public TestCaseArgumentData(object[] arguments)
        {
            _arguments = arguments;
        }

        public void StoreInTest(FrameworkTest test)
        {
            // A null array writes nothing, so any existing metadata entry stays as it was.
            if (_arguments != null)
            {
                using (var outputBuffer = new BufferStream(4096L))
                {
                    XUnitBinarySerializer.Serialize(outputBuffer, _arguments);
                    // Base64 lets the binary serializer output fit in a dictionary that holds only
                    // strings.
                    string encodedArguments = Convert.ToBase64String(outputBuffer.ToArray());
                    test.FrameworkMetadata[_metadataKey] = encodedArguments;
                }
            }
        }

        public object[] Arguments
        {
            get { return _arguments; }
        }
    }
}
