/*
 * Round-trips a DocumentLineMap through BinaryFormatter and checks that the copy still maps lines
 * by the insert recorded before serializing.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using nCrunch.Core.ChangeTracking;
using Xunit;

namespace nCrunch.Tests.Core
{
    public class DocumentLineMapTests
    {
        [Fact]
        public void ALineMapSurvivesBinarySerialization()
        {
            var map = new DocumentLineMap(3, 4);
            map.MapInsert(1, 1);

            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, map);
                stream.Position = 0;

                Assert.Equal(2, ((DocumentLineMap)formatter.Deserialize(stream)).GetUpdatedLineForLine(1));
            }
        }
    }
}
