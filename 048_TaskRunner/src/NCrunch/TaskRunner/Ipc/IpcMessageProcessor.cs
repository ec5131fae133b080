/*
 * Runs requests that arrive over the IPC channel on the task side. Each request is deserialized
 * with the message contract. A CreateInstanceMessage loads the type's assembly, creates the
 * instance and returns its index in _instances as the id. A CallMethodMessage finds the method on
 * the instance with that id, deserializes the arguments with the data contract, invokes it and
 * returns the serialized result. Any exception becomes a serialized ExceptionThrownMessage reply
 * instead of being thrown. Endpoints created here get a reference back to this processor so they
 * can push results out of band.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Serialization;
using nCrunch.Common.Buffering;
using System.Reflection;
using nCrunch.Common.IO;
using nCrunch.TaskRunner.Shared.Ipc;

namespace nCrunch.TaskRunner.Ipc
{
    public class IpcMessageProcessor : IIpcMessageProcessor
    {
        private static Type[] _noParams = { };

        /// <summary>
        /// Ids handed to callers are positions in this list, so removing or reordering entries
        /// would make existing ids point at other objects.
        /// </summary>
        private readonly List<object> _instances = new List<object>();

        /// <summary>
        /// Values use the caller's contract and envelopes use MessageContract. Each serializer is
        /// only used under a lock on itself, since out-of-band pushes may run on a thread other
        /// than the reader's.
        /// </summary>
        private readonly BinarySerializer _dataSerializer;
        private readonly BinarySerializer _messageSerializer;
        private readonly IOutOfBandMessageHandlingPipeServer _outOfBandHandler;

        public IpcMessageProcessor(SerializationContract contract, bool stringCachingAllowed, IOutOfBandMessageHandlingPipeServer outOfBandHandler)
        {
            _dataSerializer = new BinarySerializer(contract);
            _messageSerializer = new BinarySerializer(MessageContract.Contract);
            _outOfBandHandler = outOfBandHandler;

            if (stringCachingAllowed)
            {
                // With caching allowed, both serializers start their cache ids at zero; otherwise
                // the serializer's own default first id stays.
                _dataSerializer.CacheTableFirstId = _messageSerializer.CacheTableFirstId = 0;
            }
        }

        public byte[] ProcessMessageReturningResult(byte[] data)
        {
            try
            {
                object message;
                lock (_messageSerializer)
                {
                    message = _messageSerializer.Deserialize(data);
                }

                if (message is CreateInstanceMessage createInstanceMessage)
                {
                    var result = processCreateInstanceMessage(createInstanceMessage);
                    lock (_messageSerializer)
                    {
                        return _messageSerializer.GetSerializedData(result);
                    }
                }

                if (message is CallMethodMessage callMethodMessage)
                {
                    var result = processCallMethodMessage(callMethodMessage);
                    lock (_messageSerializer)
                    {
                        return _messageSerializer.GetSerializedData(result);
                    }
                }

                // Reached when the envelope is neither request type. A null message reports the
                // raw frame, so a 3-byte frame shows length 3 and text like 01-02-03.
                if (message == null)
                {
                    throw new Exception("NULL message (data length = " + data.Length + ").  Data = " + BitConverter.ToString(data));
                }
                else
                {
                    throw new Exception("Unknown message: " + message.GetType().FullName);
                }
            }
            catch (Exception e)
            {
                var exceptionThrownMessage = new ExceptionThrownMessage { ExceptionString = string.Empty };

                // Formatting the exception can itself throw; that second exception's text is used
                // instead, so a reply is still produced.
                try
                {
                    exceptionThrownMessage.ExceptionString = e.ToString();
                }
                catch (Exception ex)
                {
                    exceptionThrownMessage.ExceptionString = ex.ToString();
                }

                lock (_messageSerializer)
                {
                    return _messageSerializer.GetSerializedData(exceptionThrownMessage);
                }
            }
        }

        private string appendNet6(string assemblyName)
        {
            if (assemblyName.Contains("Net6"))
            {
                return assemblyName;
            }

            return assemblyName + ".Net6";
        }

        private InstanceCreatedMessage processCreateInstanceMessage(CreateInstanceMessage createInstanceMessage)
        {
            // Reuses an already loaded assembly with the same file name after '.Net6' is removed
            // case-insensitively, so 'Task.Net6.dll' matches a loaded 'Task'. The file is loaded
            // only if none matches, from the path with '.Net6' removed.
            var assembly = AppDomain.CurrentDomain.GetAssemblyByFileName(createInstanceMessage.AssemblyFile.GetExtensionlessFileName().Replace(".Net6", "", StringComparison.OrdinalIgnoreCase));
            if (assembly == null)
            {
                assembly = NCrunchAssembly.LoadFrom(createInstanceMessage.AssemblyFile.AbsolutePath.Replace(".Net6", "", StringComparison.OrdinalIgnoreCase));
            }

            // GetType with throwOnError true makes an unknown type name throw, which the caller
            // turns into an ExceptionThrownMessage.
            var remoteInstance = Activator.CreateInstance(assembly.GetType(createInstanceMessage.FullTypeName, true));
            _instances.Add(remoteInstance);

            if (remoteInstance is IIpcEndPoint ipcEndpoint)
                ipcEndpoint.IpcMessageProcessor = this;

            // The id is the new entry's index: the first instance gets 0, the third gets 2.
            return new InstanceCreatedMessage { InstanceId = _instances.Count - 1 };
        }

        private MethodCalledMessage processCallMethodMessage(CallMethodMessage callMethodMessage)
        {
            // Ids at or past the count are rejected before indexing.
            if (callMethodMessage.InstanceId >= _instances.Count)
            {
                throw new Exception("Instance with Id " + callMethodMessage.InstanceId + " does not exist");
            }

            var remoteObject = _instances[callMethodMessage.InstanceId];
            // Lookup is by name only, so an overloaded name makes GetMethod throw
            // AmbiguousMatchException. A missing name leaves methodInfo null and the next line
            // throws.
            var methodInfo = remoteObject.GetType().GetMethod(callMethodMessage.MethodName);

            var paramInfos = methodInfo.GetParameters();
            var paramValues = new object[paramInfos.Length];

            var parameterReader = new BufferReader(new BufferStream(callMethodMessage.ParameterData));

            lock (_dataSerializer)
            {
                var deserializationContext = new DeserializationContext(_dataSerializer, parameterReader);
                // Arguments are read in declaration order from one context over ParameterData, so
                // the caller must write them in that same order.
                for (int i = 0; i < paramInfos.Length; i++)
                {
                    paramValues[i] = _dataSerializer.Deserialize(deserializationContext, paramInfos[i].ParameterType, false, false);
                }
            }

            // An exception from the invoked method arrives wrapped in TargetInvocationException
            // and is returned as an ExceptionThrownMessage.
            var returnValue = methodInfo.Invoke(remoteObject, paramValues);

            byte[] serialisedReturnValue;

            lock (_dataSerializer)
            {
                serialisedReturnValue = _dataSerializer.GetSerializedData(returnValue);
            }

            return new MethodCalledMessage { ReturnValue = serialisedReturnValue };
        }

        public void ForceResultBackThroughPipe(object result)
        {
            if (_outOfBandHandler == null)
            {
                throw new NotSupportedException("Out of band messaging is not supported by this message pipe");
            }

            byte[] serialisedData;

            // The result is serialized with the data contract and then wrapped in an
            // OutOfBandMessage with the message contract, the same nesting MethodCalledMessage
            // uses for return values.
            lock (_dataSerializer)
                serialisedData = _dataSerializer.GetSerializedData(result);

            byte[] serialisedMessage;

            lock (_messageSerializer)
                serialisedMessage = _messageSerializer.GetSerializedData(new OutOfBandMessage { MessageData = serialisedData });

            _outOfBandHandler.PushOutOfBandMessageBackThroughPipe(serialisedMessage);
        }
    }
}
