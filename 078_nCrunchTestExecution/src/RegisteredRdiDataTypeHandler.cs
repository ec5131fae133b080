/*
 * Holds, as an immutable data record, a CIL type id with references to the data capturer type and
 * data viewer type for it. The properties are set only by the three-argument constructor; the
 * parameterless one leaves them at 0 and null.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class RegisteredRdiDataTypeHandler
    {
        public RegisteredRdiDataTypeHandler()
        {
        }

        public RegisteredRdiDataTypeHandler(
            ulong cilTypeId, 
            ModuleTypeReference dataCapturerType, 
            ModuleTypeReference dataViewerType)
        {
            CilTypeId = cilTypeId;
            DataCapturerType = dataCapturerType;
            DataViewerType = dataViewerType;
        }

        public ulong CilTypeId { get; }
        public ModuleTypeReference DataCapturerType { get; }
        public ModuleTypeReference DataViewerType { get; }
    }
}
