/*
 * Holds a download's file hash, chunk count, password and a certificate kept as an
 * X509Certificate2 object rather than as text.
 */
using System.Security.Cryptography.X509Certificates;

namespace ELTENOR.Superlite.Models
{
    class LiteStartDownloadResponseModel
    {
        public string Hash { get; set; }
        public int Chunks { get; set; }
        public string Password { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
