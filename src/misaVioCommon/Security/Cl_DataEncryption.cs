using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace misaVioCommon.Security
{
    public static class Cl_DataEncryption
    {
        /// <summary>
        /// The text of a file encrypted with this machine's own key, or an empty string when the
        /// path is empty, the file is missing or it cannot be decrypted.
        /// </summary>
        public static string DecryptFile(string path)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
