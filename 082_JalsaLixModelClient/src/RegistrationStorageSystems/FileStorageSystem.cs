/*
 * Stores licence details as a UTF-8 text file of Name=Value lines at <directory>/<product
 * name>/License.txt, converting through LicenseDetailsValues both ways. Subclasses only choose the
 * directory.
 */
namespace JalsaLix.Model.Client.RegistrationStorageSystems
{
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Keeps licence details in a text file of Name=Value lines (see LicenseDetailsValues).
	/// </summary>
	internal class FileStorageSystem : IRegistrationStorageSystem
	{
		private readonly string _filePath;

		protected FileStorageSystem(string directory, string productName)
		{
			_filePath = Path.Combine(Path.Combine(directory, productName), "License.txt");
		}

		public LicenseDetails LicenseDetails
		{
			get
			{
				if (!File.Exists(_filePath))
					return null;

				// Lines with no '=' or a leading '=' are skipped. A value keeps everything after
				// the first '=', so "Key=a=b" reads as "a=b". A name repeated on two lines makes
				// ToDictionary throw.
				var values = File.ReadAllLines(_filePath, Encoding.UTF8)
					.Where(line => line.IndexOf('=') > 0)
					.ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));

				// Names missing from the file reach FromValues as null, which it handles per name.
				return LicenseDetailsValues.FromValues(name => values.TryGetValue(name, out var value) ? value : null);
			}
		}

		public void SaveLicenseDetails(LicenseDetails licenseDetails)
		{
			if (licenseDetails == null)
			{
				File.Delete(_filePath);
				return;
			}

			// WriteAllLines does not create folders, so the product folder is made first; on a
			// first save it does not exist yet.
			Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
			File.WriteAllLines(_filePath, LicenseDetailsValues.ToValues(licenseDetails).Select(value => value.Key + "=" + value.Value), Encoding.UTF8);
		}
	}
}
