/*
 * Whether a report exports as one file or a directory; LooseFiles aliases Directory.
 */
namespace nCrunch.Client.Reports
{
    public enum ReportExportType
    {
        File,
        Directory,

        LooseFiles = Directory
    }
}
