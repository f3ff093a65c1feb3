using System.IO;

namespace ELTENOR.Superlite.Extensions
{
    public static class FileExtensions
    {
        /// <summary>
        /// Exclusive read access is requested so that any other open handle, reader or writer,
        /// makes this report locked.
        /// </summary>
        public static bool FileIsLocked(this FileInfo file)
        {
            FileStream stream = null;

            try
            {
                //Try to open a read only read file handle
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException ex) when (!(ex is FileNotFoundException || ex is DirectoryNotFoundException))
            {
                //File is already locked
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //File is not locked
            return false;
        }
    }
}
