using System.Collections.Generic;
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Client
{
    /// <summary>
    /// Adds the layout of the grid message contract (every message type with its fields) to bug
    /// reports, so a client and a grid node that disagree about a message can be told apart.
    /// </summary>
    public class GridContractMessageBugReportDataProvider : IBugReportDataProvider
    {
        public IDictionary<string, string> GetBugReportEntries()
        {
            var stream = new BufferStream();
            GridMessage.GridMessageSerializationContract.Serialize(new BufferWriter(stream));

            return new Dictionary<string, string> { { "GridMessageContract", SerializationContract.DecodeSerializedData(stream.ToArray()) } };
        }
    }
}
