/*
 * Reports how a transfer ended for an email address and file hash, with any error message.
 */
namespace ELTENOR.Superlite.Models
{
    public class LiteEndTransferModel
    {
        public string EmailAddress { get; set; }
        public string FileHash { get; set; }
        public bool WasSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }
}
