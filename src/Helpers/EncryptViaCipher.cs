using System;
using System.Security.Cryptography;
using System.Text;

namespace ELTENOR.Superlite.Helpers
{
    /// <summary>
    /// AES-256-CBC with a key derived from the pass phrase (PBKDF2, SHA-256); the output is
    /// base64 of salt, IV and cipher text.
    /// </summary>
    public static class EncryptViaCipher
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        /// <summary>
        /// A random password of letters and digits.
        /// </summary>
        public static string GeneratePassword(int length)
        {
            return RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);
        }

        public static string Encrypt(string text, string passPhrase)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (Aes aes = CreateAes(passPhrase, salt))
            {
                byte[] iv = RandomNumberGenerator.GetBytes(aes.BlockSize / 8);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv);
                byte[] result = new byte[salt.Length + iv.Length + cipher.Length];
                salt.CopyTo(result, 0);
                iv.CopyTo(result, salt.Length);
                cipher.CopyTo(result, salt.Length + iv.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Throws CryptographicException when the pass phrase is wrong, in nearly all cases.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(passPhrase, data.AsSpan(0, SaltSize).ToArray()))
            {
                int ivSize = aes.BlockSize / 8;
                byte[] plain = aes.DecryptCbc(data.AsSpan(SaltSize + ivSize), data.AsSpan(SaltSize, ivSize));
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(passPhrase, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return aes;
        }
    }
}
