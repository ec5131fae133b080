/*
 * Collects named text entries into an in-memory zip archive and returns it either as plain zip
 * bytes or passed through BugReportEncryptor with its built-in key.
 */
using System.IO;
using System.Text;
using Ionic.Zip;

namespace JalsaLix.Model.Client.BugReports
{
    public class BugReportEntrySet
    {
        private readonly ZipFile _zip;

        public BugReportEntrySet()
        {
            _zip = new ZipFile();
        }

        public void AddEntry(string entryName, string data)
        {
            // Characters outside ASCII become '?'.
            _zip.AddEntry(entryName, Encoding.ASCII.GetBytes(data));
        }

        public Stream GetCompressedData()
        {
            var outputStream = new MemoryStream();
            _zip.Save(outputStream);
            // Rewinds so the encryptor reads the archive from its start.
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        public Stream GetCompressedAndEncryptedData()
        {
            var encryptor = new BugReportEncryptor();
            return encryptor.EncryptReport(GetCompressedData(), 128);
        }
    }
}
