namespace nCrunch.Common.Ipc
{
    /// <summary>
    /// An object hosted over IPC that is handed the message processor serving it when created.
    /// </summary>
    public interface IIpcEndPoint
    {
        IIpcMessageProcessor IpcMessageProcessor { get; set; }
    }
}
