/*
 * Pairs a Visual Studio OleMenuCommand with an EventHandler in one mutable holder; both properties
 * are plain get/set wrappers over their backing fields, with no null checks or validation.
 */
using Microsoft.VisualStudio.Shell;

namespace nCrunch.VSIntegration2008
{
    public class ContextMenuCommand
    {
        private OleMenuCommand m_Command;

        private System.EventHandler m_Handler;

        public OleMenuCommand Command
        {
            get
            {
                return this.m_Command;
            }
            set
            {
                this.m_Command = value;
            }
        }

        public System.EventHandler Handler
        {
            get
            {
                return this.m_Handler;
            }
            set
            {
                this.m_Handler = value;
            }
        }
    }
}
