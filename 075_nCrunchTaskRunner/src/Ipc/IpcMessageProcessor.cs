/*
 * Server-side dispatcher for the instance/method protocol. Each incoming message is decoded with
 * the fixed MessageContract serializer and then either loads a type and creates an instance, or
 * calls a named method on an earlier instance with arguments decoded by the caller-supplied
 * contract. Results, and any caught failure, are returned as serialized bytes for the caller to
 * send back. ForceResultBackThroughPipe lets an instance push an unsolicited result through the
 * out-of-band handler. Each of the two serializers is used only under its own lock, because the
 * read thread and out-of-band pushes can reach them at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Ipc;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Shared.Ipc;

namespace nCrunch.TaskRunner.Ipc
{
    public class IpcMessageProcessor : IIpcMessageProcessor
    {
        /// <summary>
        /// Instances created by CreateInstanceMessage; an instance's id is its index here, and
        /// entries are only ever added.
        /// </summary>
        private List<object> _instances = new List<object>();
        private BinarySerializer _dataSerializer;
        private BinarySerializer _messageSerializer;
        private IOutOfBandMessageHandlingPipeServer _outOfBandHandler;

        public IpcMessageProcessor(SerializationContract contract, bool stringCachingAllowed,
            IOutOfBandMessageHandlingPipeServer outOfBandHandler)
        {
            _dataSerializer = new BinarySerializer(contract);
            _messageSerializer = new BinarySerializer(MessageContract.Contract);
            _outOfBandHandler = outOfBandHandler;

            if (stringCachingAllowed)
            {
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
                    // Locked because ForceResultBackThroughPipe may use the same serializer from
                    // another thread.
                    message = _messageSerializer.Deserialize(data);
                }

                if (message is CreateInstanceMessage)
                {
                    var response = processCreateInstanceMessage(message as CreateInstanceMessage);
                    lock (_messageSerializer)
                    {
                        return _messageSerializer.GetSerializedData(response);
                    }
                }

                if (message is CallMethodMessage)
                {
                    var response = processCallMethodMessage(message as CallMethodMessage);
                    lock (_messageSerializer)
                    {
                        return _messageSerializer.GetSerializedData(response);
                    }
                }

                // Reached only when the message is neither known type; a null message gets its own
                // error with the received bytes dumped as hex.
                if(message == null)
                    throw new Exception("NULL message (data length = " + data.Length + ").  Data = " + BitConverter.ToString(data));

                throw new Exception("Unknown message: " + message.GetType().FullName);
            }
            catch (Exception ex)
            {
                var exceptionString = string.Empty;
                
                // ex.ToString() can itself throw; in that case the description of the second
                // exception is sent instead.
                try
                {
                    exceptionString = ex.ToString();
                }
                catch (Exception toStringException)
                {                    
                    exceptionString = toStringException.ToString();
                }

                lock (_messageSerializer)
                {
                    return _messageSerializer.GetSerializedData(new ExceptionThrownMessage {ExceptionString = exceptionString});
                }
            }
        }

        private string appendNet6(string assemblyName)
        {
            if(assemblyName.Contains("Net6"))
                return assemblyName;
            return assemblyName + ".Net6";
        }

        private static Type[] _noParams = new Type[0];

        private InstanceCreatedMessage processCreateInstanceMessage(CreateInstanceMessage createInstanceMessage)
        {
            Type type;

            var assembly = ExecutionPlatform.LoadAssembly(createInstanceMessage.AssemblyFile);
            // Passing true makes GetType throw when the type is missing, and that exception is
            // returned as an ExceptionThrownMessage.
            type = assembly.GetType(createInstanceMessage.FullTypeName, true);
            
            // The type needs a public parameterless constructor.
            var instance = Activator.CreateInstance(type);
            _instances.Add(instance);

            var ipcInstance = instance as IIpcEndPoint;
            // Endpoints get a reference to this processor so they can reach it, for example to
            // call ForceResultBackThroughPipe.
            if (ipcInstance != null)
                ipcInstance.IpcMessageProcessor = this;

            // The id is the new instance's index: the first instance created is 0, the third is 2.
            return new InstanceCreatedMessage {InstanceId = _instances.Count - 1};
        }

        private MethodCalledMessage processCallMethodMessage(CallMethodMessage callMethodMessage)
        {
            if (callMethodMessage.InstanceId >= _instances.Count)
                throw new Exception("Instance with Id " + callMethodMessage.InstanceId + " does not exist");

            var instance = _instances[callMethodMessage.InstanceId];
            // Lookup is by name only. GetMethod throws on overloaded names and returns null for a
            // missing one, and both cases end up as an ExceptionThrownMessage.
            var method = instance.GetType().GetMethod(callMethodMessage.MethodName);

            var parameterInfos = method.GetParameters();
            var parameters = new object[parameterInfos.Length];

            var bufferStream = new BufferStream(callMethodMessage.ParameterData);
            var reader = new BufferReader(bufferStream);

            byte[] returnData;
            object resultData;

            lock (_dataSerializer)
            {
                var deserializationContext = new DeserializationContext(_dataSerializer, reader);
                // Parameters are read in declaration order from one shared context, so the caller
                // must serialize them in that order with the same contract.
                for (var loop = 0; loop < parameterInfos.Length; loop++)
                    parameters[loop] = _dataSerializer.Deserialize(deserializationContext, parameterInfos[loop].ParameterType);
            }

            // Invoked outside the lock so the serializer stays free while the method runs; a void
            // method returns null here.
            resultData = method.Invoke(instance, parameters);

            lock (_dataSerializer)
            {
                returnData = _dataSerializer.GetSerializedData(resultData);
            }

            return new MethodCalledMessage {ReturnValue = returnData};
        }

        public void ForceResultBackThroughPipe(object result)
        {
            // Only available when constructed with a handler; FastIpcServer passes itself.
            if (_outOfBandHandler == null)
                throw new NotSupportedException("Out of band messaging is not supported by this message pipe");

            byte[] serializedData;
            lock (_dataSerializer)
            {
                serializedData = _dataSerializer.GetSerializedData(result);
            }

            byte[] serializedMessage;
            lock (_messageSerializer)
            {
                // The result is serialized twice: first with the data contract, then wrapped in an
                // OutOfBandMessage with the message contract.
                serializedMessage = _messageSerializer.GetSerializedData(new OutOfBandMessage {MessageData = serializedData});
            }

            _outOfBandHandler.PushOutOfBandMessageBackThroughPipe(serializedMessage);
        }
    }
}
