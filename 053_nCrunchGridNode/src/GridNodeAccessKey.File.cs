using System;
using System.Security.Cryptography;
using nCrunch.Common.IO;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Where there is no CNG key store (under Mono) the access secret is kept in a file of its own
    /// in the node user's application data, protected with the data protection API for that user.
    /// </summary>
    public partial class GridNodeAccessKey
    {
        public static bool IsKeptInFile => Type.GetType("Mono.Runtime") != null;

        private static string loadOrResetFile(string identityKeyName, bool reset)
        {
            var file = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory("NCrunch").GetFile(identityKeyName + ".accesskey");
            if (!reset && file.Exists())
            {
                var value = Convert.ToBase64String(ProtectedData.Unprotect(file.ReadContentAsBinary(), null, DataProtectionScope.CurrentUser));
                GridConnectionInvitation.ValidateAccessKey(value);
                return value;
            }

            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            file.Directory.EnsureExists();
            file.WriteContent(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            return Convert.ToBase64String(bytes);
        }
    }
}
