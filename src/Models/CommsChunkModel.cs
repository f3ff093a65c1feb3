/*
 * Carries one numbered chunk of a file as a string, keyed by file hash, with a passphrase.
 */
namespace ELTENOR.Superlite.Models
{
    public class CommsChunkModel
    {
        public string fileHash { get; set; }
        public string chunk { get; set; }
        public int partNumber { get; set; }
        public string passPhrase { get; set; }

    }
}
