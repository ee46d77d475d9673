// Stand-in for the StringManager class of the AutoMate utilities library, which no registry serves.
// It encrypts for real: AES with the key and IV derived from the passphrase (PBKDF2), so the same
// text and passphrase always give the same Base64 result.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
    public class StringManager
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("StringManager");

        public bool EncryptAutoMateString(string Text, string Passphrase, ref string Encrypted)
        {
            try
            {
                using (var Derived = new Rfc2898DeriveBytes(Passphrase, Salt, 10000))
                using (var Cipher = Aes.Create())
                {
                    Cipher.Key = Derived.GetBytes(32);
                    Cipher.IV = Derived.GetBytes(16);
                    byte[] Plain = Encoding.UTF8.GetBytes(Text);
                    Encrypted = Convert.ToBase64String(Cipher.CreateEncryptor().TransformFinalBlock(Plain, 0, Plain.Length));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
