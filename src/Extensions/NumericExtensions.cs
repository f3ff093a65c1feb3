/*
 * Formats an int byte count with a binary unit suffix.
 */
using System;

namespace ELTENOR.Superlite.Extensions
{
    public static class NumericExtensions
    {
        public static string HumanReadableFileSize(this int bytes)
        {

            String[] suffix = new String[] { "B", "KB", "MB", "GB", "TB" };
            int i = 0;

            // The guard keeps the index within the five suffixes.
            while (bytes >= 1024 && i < suffix.Length - 1)
            {
                // Integer division drops the remainder, so 1536 gives "1 KB" and the format never
                // shows decimals.
                bytes /= 1024;
                i++;
            }

            return String.Format("{0:0.##} {1}", bytes, suffix[i]);
        }
    }
}
