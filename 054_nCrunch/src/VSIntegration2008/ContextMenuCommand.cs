/*
 * Pairs a registered menu command with the handler it was created with.
 */
using System;
using Microsoft.VisualStudio.Shell;

namespace nCrunch.VSIntegration2008
{
    public class ContextMenuCommand
    {
        public OleMenuCommand Command { get; set; }
        public EventHandler Handler { get; set; }
    }
}
