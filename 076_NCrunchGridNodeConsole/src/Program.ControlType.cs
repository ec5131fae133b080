namespace NCrunch.GridNode.Console
{
    public partial class Program
    {
        /// <summary>
        /// The console control events a termination handler is told about (the values of
        /// CTRL_C_EVENT, CTRL_BREAK_EVENT, CTRL_CLOSE_EVENT, CTRL_LOGOFF_EVENT and CTRL_SHUTDOWN_EVENT).
        /// </summary>
        private enum ControlType
        {
            CtrlC = 0,
            CtrlBreak = 1,
            CtrlClose = 2,
            CtrlLogoff = 5,
            CtrlShutdown = 6
        }
    }
}
