/*
 * Describes one file by name and byte size.
 */
namespace ELTENOR.Superlite.Models
{
    class ReceiveFileList
    {
        public string FileName { get; set; }
        /// <summary>
        /// As an int, this cannot hold sizes above 2,147,483,647 bytes.
        /// </summary>
        public int Bytes { get; set; }
    }
}
