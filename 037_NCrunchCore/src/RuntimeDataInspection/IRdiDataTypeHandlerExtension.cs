/*
 * A module extension that supplies registered data type handlers and says whether a snapshot
 * component is supported.
 */
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution;

namespace nCrunch.Core.RuntimeDataInspection
{
    public interface IRdiDataTypeHandlerExtension : IModuleExtension
    {
        RegisteredRdiDataTypeHandler[] GetRegisteredHandlers();
        bool CheckIfComponentIsSupported(SnapshotComponent component);
    }
}
