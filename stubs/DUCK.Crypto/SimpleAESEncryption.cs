// Stand-in for the DUCK.Crypto helper: AES-CBC (PKCS7) with a SHA-256 key from the password;
// the tag is the IV and the text the cipher, both in base64.
using System;
using System.Security.Cryptography;
using System.Text;

namespace DUCK.Crypto
{
    public static class SimpleAESEncryption
    {
        public static string Encrypt(string plainText, string password, out string tag)
        {
            using (Aes aes = Create(password))
            {
                aes.GenerateIV();
                tag = Convert.ToBase64String(aes.IV);
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV));
            }
        }

        // Anything that is not a valid payload for this password throws FormatException, as the
        // caller expects.
        public static string Decrypt(string tag, string encrypted, string password)
        {
            byte[] iv = Convert.FromBase64String(tag);
            byte[] cipher = Convert.FromBase64String(encrypted);
            using (Aes aes = Create(password))
            {
                try
                {
                    return Encoding.UTF8.GetString(aes.DecryptCbc(cipher, iv));
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentException)
                {
                    throw new FormatException("Not a valid payload for this password: " + e.Message, e);
                }
            }
        }

        static Aes Create(string password)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            return aes;
        }
    }
}
