using System;
using System.Globalization;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// Host and port of a grid machine, written "host:port" (the form the settings and the
    /// server references store). Hosts compare without regard to case.
    /// </summary>
    [Serializable]
    public class GridAddress
    {
        /// <summary>
        /// Stands for the local machine, which is no grid node but is enabled and disabled like one.
        /// </summary>
        public static readonly GridAddress Local = new GridAddress("(local)", 0);

        public GridAddress(string hostOrIp, ushort port)
        {
            HostOrIp = hostOrIp;
            Port = port;
        }

        public string HostOrIp { get; private set; }

        public ushort Port { get; private set; }

        public static GridAddress FromString(string str)
        {
            // The port follows the last colon, so an IPv6 host keeps its own colons.
            var separator = str.LastIndexOf(':');
            if (separator <= 0)
                throw new FormatException("A grid address must be written as host:port.");

            return new GridAddress(str.Substring(0, separator), ushort.Parse(str.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return HostOrIp + ":" + Port.ToString(CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var that = obj as GridAddress;
            return that != null && that.Port == Port && string.Equals(that.HostOrIp, HostOrIp, StringComparison.CurrentCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(HostOrIp) ^ Port.GetHashCode();
        }

        public static bool operator ==(GridAddress a, GridAddress b)
        {
            return Equals(a, b);
        }

        public static bool operator !=(GridAddress a, GridAddress b)
        {
            return !Equals(a, b);
        }
    }
}
