namespace nCrunch.Common
{
	public static class ObjectExtensions
	{
		/// <summary>
		/// The object's text, or "(null)" for null.
		/// </summary>
		public static string ToStringWithNullTolerance(this object value)
		{
			return value == null ? "(null)" : value.ToString();
		}
	}
}
