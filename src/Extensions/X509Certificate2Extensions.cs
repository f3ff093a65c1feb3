/*
 * Renders a certificate as PEM text: base64 with line breaks, between BEGIN and END CERTIFICATE
 * lines.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ELTENOR.Superlite.Extensions
{
    public static class X509Certificate2Extensions
    {
        public static string PublicKeyToBase64(this X509Certificate2 cert)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // Exports the whole certificate in DER form, without its private key.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }
    }
}
