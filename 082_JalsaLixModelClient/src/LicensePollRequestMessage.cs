/*
 * Carries the identity a client reports when polling a license server: the server user name plus
 * the machine and login names. ToBinary writes the three strings in the order FromBinary reads
 * them, so the two methods must change together. The last two strings are read with TryReadString
 * rather than ReadString.
 */
namespace JalsaLix.Model.Client;

using nCrunch.Common;
using System.IO;

public class LicensePollRequestMessage
{
    public LicensePollRequestMessage(string serverUserName, string machineName, string loginName)
    {
        ServerUserName = serverUserName;
        MachineName = machineName;
        LoginName = loginName;
    }

    public string MachineName { get; private set; }

    public string ServerUserName { get; private set; }

    public string LoginName { get; private set; }

    public static LicensePollRequestMessage FromBinary(BinaryReader reader)
    {
        return new LicensePollRequestMessage(reader.ReadString(), reader.TryReadString(), reader.TryReadString());
    }

    public void ToBinary(BinaryWriter writer)
    {
        writer.Write(ServerUserName);
        writer.Write(MachineName);
        writer.Write(LoginName);
    }
}
