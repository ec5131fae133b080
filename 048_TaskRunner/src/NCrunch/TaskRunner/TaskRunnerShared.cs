/*
 * Holds the install-path environment variable name and the message types exchanged between the two
 * processes. The caller sends create-instance and call-method messages. The other side replies
 * with instance-created, method-called, out-of-band or exception messages.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.TaskRunner
{
    public class TaskRunnerShared
    {
        /// <summary>
        /// Must match the variable name that the assembly resolver reads when locating the install
        /// directory.
        /// </summary>
        public const string NCrunchInstallPathEnvironmentVariableName = "NCrunch.InstallPath";
    }

    [Serializable]
    public class CallMethodMessage
    {
        public int InstanceId;
        public string MethodName;
        /// <summary>
        /// Holds each argument serialized in declared parameter order with the data contract, not
        /// the message contract.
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
        /// <summary>
        /// Data-contract bytes that the caller deserializes into the return value.
        /// </summary>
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
}
