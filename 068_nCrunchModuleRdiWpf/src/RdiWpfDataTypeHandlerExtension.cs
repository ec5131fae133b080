/*
 * Declares which components get WPF inspection, and which capturer and viewer handle each WPF
 * type. Color pairs with the colour viewer. UIElement, Geometry, Drawing and ImageSource all pair
 * with RdiWpfCapturedDataViewer, because their capturers write the same state-byte record.
 */
namespace nCrunch.Module.Rdi.Wpf
{
	using nCrunch.Common.ModuleManagement;
	using nCrunch.Compiler.Cil.Types;
	using nCrunch.Core;
	using nCrunch.Core.RuntimeDataInspection;
	using nCrunch.TestExecution;
	
	public class RdiWpfDataTypeHandlerExtension : IRdiDataTypeHandlerExtension
	{
		/// <summary>
		/// Accepts only the "net" platform at major version 4 or above, except version 5: 4.8 and 6
		/// pass, while 3.5 and 5 are refused.
		/// </summary>
		public bool CheckIfComponentIsSupported(SnapshotComponent component)
		{
			ComparableTargetFramework targetFramework = component.PlatformType.GetComparableTargetFramework();

			if (targetFramework.PlatformName != "net")
				return false;

			if (targetFramework.MajorVersion < 4)
				return false;

			if (targetFramework.MajorVersion == 5)
				return false;

			return true;
		}

		public RegisteredRdiDataTypeHandler[] GetRegisteredHandlers()
		{
			// Each entry joins a type id, built from a namespace and a type name, with the
			// capturer type and the viewer type referenced through ModuleTypeReference.
			return new[]
				{
					new RegisteredRdiDataTypeHandler(
						CilTypeIdGenerator.GenerateTypeId("System.Windows", "UIElement"),
						new ModuleTypeReference(typeof(RdiWpfUIElementDataCapturer)),
						new ModuleTypeReference(typeof(RdiWpfCapturedDataViewer))),

					new RegisteredRdiDataTypeHandler(
						CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Geometry"),
						new ModuleTypeReference(typeof(RdiWpfGeometryDataCapturer)),
						new ModuleTypeReference(typeof(RdiWpfCapturedDataViewer))),

					new RegisteredRdiDataTypeHandler(
						CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Drawing"),
						new ModuleTypeReference(typeof(RdiWpfDrawingDataCapturer)),
						new ModuleTypeReference(typeof(RdiWpfCapturedDataViewer))),

					new RegisteredRdiDataTypeHandler(
						CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "ImageSource"),
						new ModuleTypeReference(typeof(RdiWpfImageSourceDataCapturer)),
						new ModuleTypeReference(typeof(RdiWpfCapturedDataViewer))),

					new RegisteredRdiDataTypeHandler(
						CilTypeIdGenerator.GenerateTypeId("System.Windows.Media", "Color"),
						new ModuleTypeReference(typeof(RdiWpfColorDataCapturer)),
						new ModuleTypeReference(typeof(RdiWpfCapturedColorViewer))),
				};
		}
	}
}
