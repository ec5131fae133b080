/*
 * A crunch module that also lists the types it needs for serialization.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core.ModuleManagement
{
    public interface IInlineModule : ICrunchModule
    {
        IList<Type> GetTypesRequiredForSerialization();
    }
}
