using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELTENOR.Superlite.Extensions;

namespace ELTENOR.Superlite.Helpers
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// Lowercase hex of the file's SHA-256.
        /// </summary>
        public static string GetSha256Hash(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                return Convert.ToHexStringLower(SHA256.HashData(stream));
            }
        }

        /// <summary>
        /// Encrypts data with RSA (OAEP, SHA-1) for the certificate whose PEM text is given as bytes.
        /// </summary>
        public static byte[] EncryptChunk(byte[] data, byte[] publicKey)
        {
            using (X509Certificate2 certificate = X509Certificate2.CreateFromPem(publicKey.GetString()))
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
            }
        }

        /// <summary>
        /// A self-signed certificate with its private key, valid for the given number of days.
        /// </summary>
        public static X509Certificate2 GenerateOneTimeEncryptionCertificate(int days)
        {
            return new Interfaces.Concrete.BouncyCastleCertificateGenerator().GenerateSelfSigned(TimeSpan.FromDays(days), "localhost", "", 2048);
        }
    }
}
