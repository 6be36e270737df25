/*
 * Copies one file to another in 8 KB chunks, reporting to an optional FileOpCallback: Start before
 * opening, Report after each chunk, End after both streams close.
 */
using System.IO;

namespace Rennenor.RennenorClient.Rex
{
    class FileCopy
    {
        public static void Copy(string srcFile, string destFile, FileOpCallback cb)
        {
            if (cb != null)
            {
                cb.Start();
            }

            FileStream srcStream = File.Open(srcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            FileStream destStream = File.Open(destFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            // OpenOrCreate keeps existing content, so truncating prevents leftover bytes when the
            // old destination was longer.
            destStream.SetLength(0);

            byte[] buffer = new byte[8192];
            int bytesRead;
            int totalBytesRead = 0;
            while ((bytesRead = srcStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                destStream.Write(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                if (cb != null)
                {
                    // Reports cumulative bytes, e.g. a 20000-byte source gives 8192, 16384 and
                    // 20000.
                    cb.Report(totalBytesRead, srcStream.Length);
                }
            }

            srcStream.Close();
            destStream.Close();

            if (cb != null)
            {
                cb.End();
            }
        }
    }
}
