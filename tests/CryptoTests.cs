/*
 * Checks that EncryptViaCipher returns the text only under its own pass phrase, and that
 * BouncyCastleCertificateGenerator's self-signed certificates carry a private key and verify only
 * against their own public key.
 */
using System;
using System.Security.Cryptography;
using ELTENOR.Superlite.Helpers;
using ELTENOR.Superlite.Interfaces.Concrete;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace ELTENOR.Superlite.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void CipherGivesTheTextBackOnlyForItsPassPhrase()
        {
            string passPhrase = EncryptViaCipher.GeneratePassword(64);
            string cipherText = EncryptViaCipher.Encrypt("chunk data", passPhrase);

            Assert.Equal("chunk data", EncryptViaCipher.Decrypt(cipherText, passPhrase));
            // other stays null when Decrypt throws; if a wrong key's padding happens to pass, the
            // result is some other text, and the assertion covers both cases.
            string other = null;
            try
            {
                other = EncryptViaCipher.Decrypt(cipherText, EncryptViaCipher.GeneratePassword(64));
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("chunk data", other);
        }

        [Fact]
        public void SelfSignedCertificateHasItsKeyAndValidatesOnlyAgainstIt()
        {
            BouncyCastleCertificateGenerator generator = new BouncyCastleCertificateGenerator();

            var certificate = generator.GenerateSelfSigned(TimeSpan.FromDays(1), "localhost", "secret", 2048);
            // The DER bytes are parsed into a BouncyCastle certificate, which is the type
            // ValidateSelfSignedCert takes.
            var parsed = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate.RawData);
            AsymmetricCipherKeyPair other = generator.GenerateEcKeyPair("secp256r1");

            Assert.True(certificate.HasPrivateKey);
            Assert.True(generator.ValidateSelfSignedCert(parsed, parsed.GetPublicKey()));
            Assert.False(generator.ValidateSelfSignedCert(parsed, generator.GenerateRsaKeyPair(2048).Public));
            // A certificate with the same name but signed by an EC key must fail against the RSA
            // public key.
            Assert.False(generator.ValidateSelfSignedCert(generator.GenerateCertificate(parsed.SubjectDN, parsed.SubjectDN, other.Private, other.Public), parsed.GetPublicKey()));
        }
    }
}
