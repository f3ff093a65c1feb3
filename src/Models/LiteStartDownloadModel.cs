/*
 * Holds the email address, file name and public certificate text for starting a download.
 */
namespace ELTENOR.Superlite.Models
{
    public class LiteStartDownloadModel
    {
        public string EmailAddress { get; set; }
        public string FileName { get; set; }
        public string PublicCertificate { get; set; }
    }
}
