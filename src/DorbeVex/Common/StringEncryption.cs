using System;
using System.Security.Cryptography;
using System.Text;

namespace DorbeVex.Common
{
    /// <summary>
    /// Passwords kept encrypted for this machine (base64 of the data the system's data protection
    /// made).
    /// </summary>
    public static class StringEncryption
    {
        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return string.Empty;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine));
        }
    }
}
