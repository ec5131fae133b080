/*
 * Turns a password into a stored "iterations:salt:hash" string, and checks a password against such
 * a string. CreateHash draws a fresh random salt. ValidatePassword reads the iteration count and
 * salt back from the string, so stored hashes can still be checked after the constants change.
 */
using System;
using System.Security.Cryptography;

namespace NCrunch.LicenseServer.Web.Tools
{
    /// <summary>
    /// Salted PBKDF2 (SHA-1) password hashes, stored as "iterations:salt:hash" in base 64.
    /// A null password (an empty form field) counts as the empty password.
    /// </summary>
    public static class PasswordHash
    {
        private const int SaltBytes = 24;
        private const int HashBytes = 24;
        private const int Iterations = 10000;

        public static string CreateHash(string password)
        {
            var salt = new byte[SaltBytes];
            using (var random = new RNGCryptoServiceProvider())
                random.GetBytes(salt);

            var hash = pbkdf2(password, salt, Iterations, HashBytes);
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool ValidatePassword(string password, string correctHash)
        {
            var parts = correctHash.Split(':');
            // A string without three colon-separated parts, or with bad base 64, throws here or in
            // the decoding below.
            var iterations = int.Parse(parts[0]);
            var salt = Convert.FromBase64String(parts[1]);
            var expected = Convert.FromBase64String(parts[2]);

            // Derives as many bytes as the stored hash holds, so a 24-byte hash is compared with
            // 24 derived bytes.
            var actual = pbkdf2(password, salt, iterations, expected.Length);
            return slowEquals(expected, actual);
        }

        /// <summary>
        /// Compares in time independent of where the arrays differ.
        /// </summary>
        private static bool slowEquals(byte[] a, byte[] b)
        {
            // Starts nonzero when the lengths differ, so arrays of unequal length never compare
            // equal, even when their shared prefix matches.
            var diff = (uint)a.Length ^ (uint)b.Length;
            for (var i = 0; i < a.Length && i < b.Length; i++)
                diff |= (uint)(a[i] ^ b[i]);
            return diff == 0;
        }

        private static byte[] pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? string.Empty, salt, iterations))
                return pbkdf2.GetBytes(outputBytes);
        }
    }
}
