using System.Text;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// Builds CSV text value by value; values holding a comma, quote or line break are quoted.
    /// </summary>
    public class CsvBuilder
    {
        private readonly StringBuilder _csv = new StringBuilder();
        private bool _lineStarted;

        public void AddValue(string value)
        {
            if (_lineStarted)
                _csv.Append(',');

            value = value ?? string.Empty;
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                value = "\"" + value.Replace("\"", "\"\"") + "\"";

            _csv.Append(value);
            _lineStarted = true;
        }

        public void EndLine()
        {
            _csv.Append("\r\n");
            _lineStarted = false;
        }

        public string GetCsvString()
        {
            return _csv.ToString();
        }
    }
}
