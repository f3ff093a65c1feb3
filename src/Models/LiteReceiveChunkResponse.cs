/*
 * Pairs a received chunk string with a password.
 */
namespace ELTENOR.Superlite.Models
{
    class LiteReceiveChunkResponse
    {
        public string Chunk { get; set; }
        public string Password { get; set; }
    }
}
