/*
 * Pairs a property name with its original value; both are set once by the constructor and only
 * read afterwards.
 */
namespace nCrunch.Compiler
{
	public class BuildImportInjectionPoint {
		public BuildImportInjectionPoint (string propertyName, string originalPropertyValue) {
			this.PropertyName = propertyName;
			this.OriginalPropertyValue = originalPropertyValue;
		}

		public string PropertyName {
			get;
			private set;
		}

		public string OriginalPropertyValue {
			get;
			private set;
		}
	}
}
