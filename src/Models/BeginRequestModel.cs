/*
 * Carries a temporary file name, a concurrency limit, a public key, error text and a flag for
 * blocking the transfer.
 */
namespace ELTENOR.Superlite.Models
{
    public class BeginRequestModel
    {
        public string TempFileName { get; set; }
        public int MaxConcurrentTransfers { get; set; }
        public string PublicKey { get; set; }
        public string Error { get; set; }
        public bool PreventTransfer { get; set; }
    }
}
