/*
 * Exception that carries only a caller-supplied message, passed straight to the base Exception.
 */
using System;

namespace nCrunch.Core.ModuleManagement
{
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }
    }
}
