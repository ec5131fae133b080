namespace JalsaLix.Model.Client.Properties
{
	using System.Globalization;
	using System.Resources;

	/// <summary>
	/// Strongly typed access to Resources.resx.
	/// </summary>
	internal class Resources
	{
		private static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("JalsaLix.Model.Client.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		internal static CultureInfo Culture { get; set; }

		internal static System.Drawing.Bitmap crunchlogo1
		{
			get { return (System.Drawing.Bitmap)ResourceManager.GetObject("crunchlogo1", Culture); }
		}
	}
}
