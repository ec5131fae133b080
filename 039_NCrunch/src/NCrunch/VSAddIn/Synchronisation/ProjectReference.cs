/*
 * Mutable holder for a reference's kind flag, file name and path.
 */
namespace nCrunch.VSAddIn.Synchronisation
{
    public class ProjectReference
    {
        public bool IsProjectReference { get; set; }
        public string Filename { get; set; }
        public string Path { get; set; }
    }
}
