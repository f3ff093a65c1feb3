/*
 * Makes RSA or EC key pairs and X.509 v3 certificates with BouncyCastle, and signs each
 * certificate with SHA-256 using RSA or ECDSA, whichever matches the issuer's private key.
 * GenerateSelfSigned chains the steps: it makes an RSA pair, signs a certificate whose issuer and
 * subject are both CN=hostname, packs the key and certificate into a PKCS#12 blob under the
 * password, and loads that blob back as a .NET X509Certificate2. One SecureRandom held by the
 * instance feeds key generation, serial numbers, signatures and the PKCS#12 save.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ELTENOR.Superlite.Extensions;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ELTENOR.Superlite.Interfaces.Concrete
{
    /// <summary>
    /// Makes key pairs and certificates with BouncyCastle.
    /// </summary>
    public class BouncyCastleCertificateGenerator : ICertificateGenerator
    {
        private readonly SecureRandom random = new SecureRandom();

        public AsymmetricCipherKeyPair GenerateRsaKeyPair(int length)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // length is the modulus size in bits; GenerateSelfSigned passes its keySize here,
            // which is 4096 unless the caller gives another size, such as the 2048 used by
            // EncryptionHelper.
            generator.Init(new KeyGenerationParameters(random, length));
            return generator.GenerateKeyPair();
        }

        public AsymmetricCipherKeyPair GenerateEcKeyPair(string curveName)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            // The curve is found by name in ECNamedCurveTable, for example "secp256r1" as the
            // tests use, and its OID picks the domain parameters.
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid(curveName), random));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// A certificate valid for one year from now.
        /// </summary>
        public X509Certificate GenerateCertificate(X509Name issuer, X509Name subject, AsymmetricKeyParameter issuerPrivate, AsymmetricKeyParameter subjectPublic)
        {
            // Delegates to the private overload, so validity starts five minutes before the
            // current UTC time and ends 365 days after it.
            return GenerateCertificate(issuer, subject, issuerPrivate, subjectPublic, TimeSpan.FromDays(365));
        }

        public bool ValidateSelfSignedCert(X509Certificate cert, ICipherParameters pubKey)
        {
            try
            {
                // Verify checks only the signature against the given key, not the validity dates;
                // a mismatch throws a GeneralSecurityException, which becomes false. A pubKey that
                // is not an AsymmetricKeyParameter fails the cast with InvalidCastException, which
                // is not caught.
                cert.Verify((AsymmetricKeyParameter)pubKey);
                return true;
            }
            catch (GeneralSecurityException)
            {
                return false;
            }
        }

        public X509Certificate2 GenerateSelfSigned(TimeSpan lifetime, string hostname, string password = "", int keySize = 4096)
        {
            AsymmetricCipherKeyPair keyPair = GenerateRsaKeyPair(keySize);
            X509Name name = new X509Name("CN=" + hostname);
            // Issuer and subject share one name, and the pair's own private key signs it, which
            // makes the certificate self-signed; an RSA key means SHA256WithRSA.
            X509Certificate certificate = GenerateCertificate(name, name, keyPair.Private, keyPair.Public, lifetime);

            // Join certificate and private key in a PKCS#12 store protected by the password
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // The hostname is the alias of the key entry, and the chain holds only this one
            // certificate.
            store.SetKeyEntry(hostname, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), random);
                // Reading the PKCS#12 bytes back gives an X509Certificate2 that carries the
                // private key; Exportable lets that key be exported again later.
                return X509CertificateLoader.LoadPkcs12(stream.ToArray(), password, X509KeyStorageFlags.Exportable);
            }
        }

        public string ExportToPEM(X509Certificate2 cert)
        {
            return cert.PublicKeyToBase64();
        }

        private X509Certificate GenerateCertificate(X509Name issuer, X509Name subject, AsymmetricKeyParameter issuerPrivate, AsymmetricKeyParameter subjectPublic, TimeSpan lifetime)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            // A random 120-bit probable prime is positive and non-zero, and it is very unlikely to
            // repeat between certificates.
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            // Backdating by five minutes keeps the certificate valid for a peer whose clock runs a
            // little behind.
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.Add(lifetime));
            generator.SetPublicKey(subjectPublic);
            // Any key that is not an EC private key is taken to be RSA, so an EC issuer pair signs
            // with SHA256WithECDSA and every other issuer signs with SHA256WithRSA.
            string algorithm = issuerPrivate is ECPrivateKeyParameters ? "SHA256WithECDSA" : "SHA256WithRSA";
            return generator.Generate(new Asn1SignatureFactory(algorithm, issuerPrivate, random));
        }
    }
}
