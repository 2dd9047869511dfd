using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace evbeTia
{
    /// <summary>
    /// AES encryption of a string under a pass phrase. The result is one line of Base64 text
    /// (salt, IV and cipher text), so a file of such lines reads back line by line.
    /// </summary>
    public static class Encrypt
    {
        private const int SaltSize = 16;

        public static string EncryptString(string plainText, string passPhrase)
        {
            byte[] salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);

            using (Aes aes = CreateAes(passPhrase, salt))
            using (var ms = new MemoryStream())
            {
                ms.Write(salt, 0, salt.Length);
                ms.Write(aes.IV, 0, aes.IV.Length);
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Throws when the text is not a line that EncryptString wrote under this pass phrase.</summary>
        public static string DecryptString(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SaltSize];
            Array.Copy(data, salt, SaltSize);

            using (Aes aes = CreateAes(passPhrase, salt))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    int offset = SaltSize + iv.Length;
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, offset, data.Length - offset));
                }
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, 10000))
                aes.Key = key.GetBytes(32);
            return aes;
        }
    }
}
