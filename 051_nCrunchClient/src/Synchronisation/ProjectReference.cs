/*
 * Plain settable holder of a reference's flag, file name and path.
 */
namespace nCrunch.Client.Synchronisation
{
	public class ProjectReference
	{
		public bool IsProjectReference { get; set; }
		public string Filename { get; set; }
		public string Path { get; set; }
	}
}
