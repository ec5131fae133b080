using System;
using System.Linq;
using nCrunch.Common.Serialization;
using nCrunch.Core.ModuleManagement;

namespace nCrunch.Core.Grid.Messages
{
    /// <summary>
    /// A message between a grid client and a grid node. Messages travel through the binary
    /// serializer, whose contract holds every message type in this assembly and the types the
    /// inline modules need sent (their snapshot component event handlers).
    /// </summary>
    [Serializable]
    public abstract class GridMessage
    {
        public static readonly SerializationContract GridMessageSerializationContract =
            new SerializationContract(typeof(GridMessage).Assembly.GetTypes().Where(t => typeof(GridMessage).IsAssignableFrom(t) && !t.IsAbstract).OrderBy(t => t.FullName, StringComparer.Ordinal)
                .Concat(ModuleLoader.GetInlineModules().SelectMany(m => m.GetTypesRequiredForSerialization()).OrderBy(t => t.FullName, StringComparer.Ordinal)).ToArray());

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    /// <summary>
    /// A message a client sends to a grid node.
    /// </summary>
    [Serializable]
    public abstract class ClientMessage : GridMessage
    {
    }

    /// <summary>
    /// A message a grid node sends to a client.
    /// </summary>
    [Serializable]
    public abstract class NodeMessage : GridMessage
    {
    }
}
