/*
 * Builds .NET Remoting IPC channels: a server channel listening on a named port, and a client
 * channel that can also receive calls back. It also reads the first URI a receiving channel
 * publishes, for passing to the other side.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace nCrunch.TaskRunner
{
    public class IpcChannelHelper
    {
        public static string GetChannelBaseUri(IChannelReceiver channel)
        {
            // A direct cast, so channel data of any other type throws InvalidCastException rather
            // than reaching the null check.
            ChannelDataStore storageContainer = (ChannelDataStore)channel.ChannelData;
            if (storageContainer == null)
                throw new ApplicationException("Channel data not available");
            if (storageContainer.ChannelUris.Length == 0)
                throw new ApplicationException("No channel URIs available");

            // Only the first URI is used; any others are ignored.
            return storageContainer.ChannelUris[0];
        }

        public static IpcServerChannel CreateServerChannel(string channelName)
        {
            IDictionary channelProperties = new Hashtable();
            channelProperties["portName"] = channelName;
            channelProperties["name"] = channelName;
            channelProperties["exclusiveAddressUse"] = false;
            using (var currentIdentity = WindowsIdentity.GetCurrent())
            {
                // Restricts the port to the current Windows account's name; the identity is
                // disposed once its name is read.
                channelProperties["authorizedGroup"] = currentIdentity.Name;
            }

            var serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

            var result = new IpcServerChannel(channelProperties, serverSinkProvider);
            result.IsSecured = false;
            return result;
        }

        public static IpcChannel CreateClientChannel(string channelName)
        {
            var serverSinkProvider = new BinaryServerFormatterSinkProvider();
            // Calls back into this channel accept Full type filtering, whereas the server channel
            // uses Low.
            serverSinkProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;

            var properties = new Hashtable();
            properties["name"] = channelName;

            // A null client sink provider leaves the default client formatter in place.
            var result = new IpcChannel(properties, null, serverSinkProvider);
            result.IsSecured = false;
            return result;
        }
    }
}
