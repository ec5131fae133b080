/*
 * Tells the inspection host which components this module serves and which capturer and viewer
 * handle each WPF type. Support is decided from the component's target framework alone. Each
 * registration pairs a type id, built from a namespace and a type name, with a capturer type and a
 * viewer type.
 */
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Module.Rdi.Wpf;
using nCrunch.TestExecution;

namespace nCrunch.Module.Rdi.Wpf
{
    public class RdiWpfDataTypeHandlerExtension : IRdiDataTypeHandlerExtension
    {
        #region Implementation of IRdiDataTypeHandlerExtension

        public bool CheckIfComponentIsSupported(SnapshotComponent component)
        {
            ComparableTargetFramework platformVersion = component.PlatformType.GetComparableTargetFramework();

            // Only frameworks named "net" qualify, and the major version must be 4 or higher but
            // not 5. So major version 3 returns false, 4 returns true, 5 returns false and 6
            // returns true.
            if (platformVersion.PlatformName != "net")
                return false;
            if (platformVersion.MajorVersion < 4)
                return false;

            if (platformVersion.MajorVersion == 5)
                return false;

            return true;
        }

        public RegisteredRdiDataTypeHandler[] GetRegisteredHandlers()
        {
            // UIElement, Geometry, Drawing and ImageSource all produce image records and share the
            // image viewer. Color produces a four-byte record and so is paired with the color
            // viewer; each capturer must stay paired with a viewer that reads its format.
            return new[]
            {
                new RegisteredRdiDataTypeHandler(
                    CilTypeIdGenerator.GenerateTypeId("System.Windows", "UIElement"),
                    new ModuleTypeReference(typeof (RdiWpfUIElementDataCapturer)),
                    new ModuleTypeReference(typeof (RdiWpfCapturedDataViewer))),

                new RegisteredRdiDataTypeHandler(
                    CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Geometry"),
                    new ModuleTypeReference(typeof (RdiWpfGeometryDataCapturer)),
                    new ModuleTypeReference(typeof (RdiWpfCapturedDataViewer))),

                new RegisteredRdiDataTypeHandler(
                    CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Drawing"),
                    new ModuleTypeReference(typeof(RdiWpfDrawingDataCapturer)),
                    new ModuleTypeReference(typeof(RdiWpfCapturedDataViewer))),

                new RegisteredRdiDataTypeHandler(
                    CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "ImageSource"),
                    new ModuleTypeReference(typeof (RdiWpfImageSourceDataCapturer)),
                    new ModuleTypeReference(typeof (RdiWpfCapturedDataViewer))),

               new RegisteredRdiDataTypeHandler(
                    CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Color"),
                    new ModuleTypeReference(typeof (RdiWpfColorDataCapturer)),
                    new ModuleTypeReference(typeof (RdiWpfCapturedColorViewer)))
                    
            };
        }

        #endregion
    }
}
