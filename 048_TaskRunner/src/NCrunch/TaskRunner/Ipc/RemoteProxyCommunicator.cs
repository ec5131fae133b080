/*
 * Makes method calls on an object in another process. It creates the remote object on first use,
 * sends each call's arguments through one serializer, and wraps calls and replies in message
 * objects through another. It then waits for the reply while passing on any out-of-band
 * notifications.
 */
using System;
using System.Reflection;
using nCrunch.Common.Buffering;
using nCrunch.Common.Ipc;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner;

namespace nCrunch.TaskRunner.Ipc
{
    public class RemoteProxyCommunicator : IRemoteProxyCommunicator
    {
        /// <summary>
        /// Serializes argument values, return values and out-of-band payloads, using the caller's
        /// contract.
        /// </summary>
        private readonly BinarySerializer _dataSerializer;
        /// <summary>
        /// Serializes only the message envelopes, using the fixed message contract, so both sides
        /// agree on message shapes whatever data contract is in use.
        /// </summary>
        private readonly BinarySerializer _messageSerializer;
        private readonly FilePath _taskAssemblyFilePath;
        private readonly Type _remoteInstanceType;
        private readonly Action<object> _outOfBandMessageHandler;
        private readonly IIpcRequestHandler _requestHandler;
        /// <summary>
        /// Stays null until the first Invoke creates the remote object, then reused for every later
        /// call.
        /// </summary>
        private int? _remoteInstanceId;

        public RemoteProxyCommunicator(FilePath taskAssemblyFilePath, Type remoteInstanceType, IIpcRequestHandler requestHandler, Action<object> outOfBandMessageHandler, SerializationContract contract, bool stringCachingAllowed)
        {
            _remoteInstanceType = remoteInstanceType;
            _requestHandler = requestHandler;
            _taskAssemblyFilePath = taskAssemblyFilePath;
            _outOfBandMessageHandler = outOfBandMessageHandler;

            _messageSerializer = new BinarySerializer(MessageContract.Contract);

            _dataSerializer = new BinarySerializer(contract);

            if (stringCachingAllowed)
            {
                // Both serializers get the same first cache id, and only when string caching is
                // allowed.
                _dataSerializer.CacheTableFirstId = _messageSerializer.CacheTableFirstId = 0x007fffff;
            }
        }

        public object Invoke(string methodName, object[] args)
        {
            // Creating the object lazily costs one extra round trip on the first call only; a
            // failed creation leaves the id null, so the next call tries again.
            if (!_remoteInstanceId.HasValue)
            {
                var createInstanceMessage = new CreateInstanceMessage
                {
                    AssemblyFile = _taskAssemblyFilePath,
                    FullTypeName = _remoteInstanceType.FullName
                };

                _requestHandler.MakeRequest(_messageSerializer.GetSerializedData(createInstanceMessage));
                byte[] returnedData = _requestHandler.ReadResponse();
                var instanceCreatedMessage = readMessage<InstanceCreatedMessage>(returnedData);
                _remoteInstanceId = instanceCreatedMessage.InstanceId;
            }

            // The parameter list comes from reflection, so args must hold at least one value per
            // declared parameter; a method with no parameters accepts a null args array because
            // the loop never runs.
            var calledMethodParameters = _remoteInstanceType.GetMethod(methodName).GetParameters();

            var parameterData = new BufferStream(16384);
            var parameterWriter = new BufferWriter(parameterData);
            var serializationContext = new SerializationContext(_dataSerializer, parameterWriter);
            // Values are written back to back in declared order, each by its declared type rather
            // than its runtime type, into a single buffer.
            for (int dataItem = 0; dataItem < calledMethodParameters.Length; dataItem++)
                _dataSerializer.Serialize(serializationContext, args[dataItem], calledMethodParameters[dataItem].ParameterType);

            var callMethodMessage = new CallMethodMessage {InstanceId = _remoteInstanceId.Value, MethodName = methodName, ParameterData = parameterData.ToArray()};

            _requestHandler.MakeRequest(_messageSerializer.GetSerializedData(callMethodMessage));

            object request = null;
            // The remote side may send any number of out-of-band messages before the real reply.
            // Each one is decoded with the data serializer and handed to the handler, and the loop
            // stops at the first other message.
            while (request == null || request is OutOfBandMessage)
            {
                request = readMessage(_requestHandler.ReadResponse());
                if (request is OutOfBandMessage)
                    _outOfBandMessageHandler((_dataSerializer.Deserialize(((OutOfBandMessage) request).MessageData)));
            }

            // Any reply that is neither out-of-band nor a remote exception is expected to be the
            // method result; anything else fails this cast.
            var submitTestTaskMessage = (MethodCalledMessage) request;

            return _dataSerializer.Deserialize(submitTestTaskMessage.ReturnValue);
        }

        private object readMessage(byte[] returnedData)
        {
            var returnedObject = _messageSerializer.Deserialize(returnedData);

            // A remote exception arrives only as its text, so it is rethrown locally as a plain
            // Exception carrying that text.
            var exceptionThrownMessage = returnedObject as ExceptionThrownMessage;
            if (exceptionThrownMessage != null)
                throw new Exception("An exception was thrown in the remote environment: " + exceptionThrownMessage.ExceptionString); 

            return returnedObject;
        }

        private T readMessage<T>(byte[] returnedData)
        {
            return (T) readMessage(returnedData);
        }
     }
}
