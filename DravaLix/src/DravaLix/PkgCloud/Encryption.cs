using log4net;
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace DravaLix.PkgCloud
{
    /// <summary>
    /// Encodes data that must not be stored in plain text (the cloud credentials) with the data
    /// protection of the user account: what EncryptBytes returned in one run of the program
    /// DecryptBytes reads back in the next one, for the same user on the same machine.
    /// </summary>
    public static class Encryption
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Binds the encoding to this program, so other programs of the user cannot decode it by
        /// accident.
        /// </summary>
        private static readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes("DravaLix.PkgCloud");

        /// <summary>
        /// Returns the protected data as a base64 string.
        /// </summary>
        public static string EncryptBytes(byte[] data)
        {
            byte[] encrypted = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses EncryptBytes. Data that cannot be decoded (another user or machine, damaged
        /// text) gives an empty array, which the caller treats as missing credentials.
        /// </summary>
        public static byte[] DecryptBytes(string data)
        {
            try
            {
                return ProtectedData.Unprotect(Convert.FromBase64String(data), entropy, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                log.Warn("Could not decrypt stored data: " + ex.Message);
                return new byte[0];
            }
        }
    }
}
