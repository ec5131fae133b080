/*
 * A serializable record that pairs a type id with module type references for a data capturer and a
 * data viewer.
 */
using System;
using nCrunch.Common.ModuleManagement;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class RegisteredRdiDataTypeHandler
    {
        public RegisteredRdiDataTypeHandler()
        {
        }

        public RegisteredRdiDataTypeHandler(ulong cilTypeId, ModuleTypeReference dataCapturerType, ModuleTypeReference dataViewerType)
        {
            CilTypeId = cilTypeId;
            DataCapturerType = dataCapturerType;
            DataViewerType = dataViewerType;
        }

        /// <summary>
        /// These getter-only properties are set only by the three-argument constructor. The
        /// parameterless one leaves the id at zero and both references null.
        /// </summary>
        public ulong CilTypeId { get; }
        public ModuleTypeReference DataCapturerType { get; }
        public ModuleTypeReference DataViewerType { get; }
    }
}
