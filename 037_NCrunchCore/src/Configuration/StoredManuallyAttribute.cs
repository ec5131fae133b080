/*
 * Marker that keeps a property out of ConfigContainer's reflective XML and registry storage.
 */
using System;

namespace nCrunch.Core.Configuration
{
    public class StoredManuallyAttribute : Attribute
    {
    }
}
