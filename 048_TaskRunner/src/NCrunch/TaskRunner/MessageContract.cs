/*
 * Fixed envelope types for IPC requests, replies, exceptions and out-of-band pushes, used by
 * IpcMessageProcessor's message serializer.
 */
using nCrunch.Common.Serialization;

namespace nCrunch.TaskRunner
{
	public static class MessageContract
	{
		public static SerializationContract Contract = new SerializationContract(new[]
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
