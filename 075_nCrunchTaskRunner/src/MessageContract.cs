/*
 * Message types for the instance/method protocol and the contract that lists them. The host sends
 * CreateInstanceMessage and CallMethodMessage and gets back InstanceCreatedMessage,
 * MethodCalledMessage or ExceptionThrownMessage, or, unprompted, an OutOfBandMessage.
 */
namespace nCrunch.TaskRunner
{
    using System;
    using nCrunch.Common.IO;
    using nCrunch.Common.Serialization;

    [Serializable]
    public class CallMethodMessage
    {
        public int InstanceId;
        public string MethodName;
        /// <summary>
        /// Each parameter is serialized in declaration order with the task's data contract.
        /// </summary>
        public byte[] ParameterData;
    }

    [Serializable]
    public class CreateInstanceMessage
    {
        public FilePath AssemblyFile;
        public string FullTypeName;
    }

    [Serializable]
    public class InstanceCreatedMessage
    {
        public int InstanceId;
    }

    [Serializable]
    public class MethodCalledMessage
    {
        public byte[] ReturnValue;
    }

    [Serializable]
    public class OutOfBandMessage
    {
        public byte[] MessageData;
    }

    [Serializable]
    public class ExceptionThrownMessage
    {
        public string ExceptionString;
    }

    public static class MessageContract
    {
        /// <summary>
        /// Both ends must build the message serializer from this same list of types.
        /// </summary>
        public static SerializationContract Contract = new SerializationContract(
            new[]
            {
                typeof (CreateInstanceMessage),
                typeof (InstanceCreatedMessage),
                typeof (CallMethodMessage),
                typeof (MethodCalledMessage),
                typeof (ExceptionThrownMessage),
                typeof (OutOfBandMessage)
            });
    }
}
