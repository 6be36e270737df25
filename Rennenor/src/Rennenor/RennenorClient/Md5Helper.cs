/*
 * Computes MD5 digests of files as raw 16-byte arrays or as 32-character lower-case hex strings,
 * all through one shared MD5 instance created when the class is first used. The filename overloads
 * open, hash and close the file themselves and turn any failure into a sentinel result, while the
 * stream overload leaves the stream open for its caller.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.IO;

namespace Rennenor.RennenorClient
{
    public class Md5Helper
    {
        public static string ComputeMD5HashOnFile(string filename)
        {
            FileStream fs = null;
            try
            {
                string retVal = "";
                fs = File.OpenRead(filename);
                byte[] md5hash = md5.ComputeHash(fs);
                for (int i = 0; i < md5hash.Length; ++i)
                {
                    // Each byte becomes two lower-case hex digits, so 0x0A gives "0a" and 16 bytes
                    // give 32 characters.
                    retVal += String.Format("{0:x2}", md5hash[i]);
                }
                fs.Close();
                return retVal;
            }
            catch (Exception e)
            {
                if (fs != null)
                    fs.Close();
                // Any failure yields a run of zeros as long as a real hex digest, rather than an
                // exception.
                return "00000000000000000000000000000000";
            }
        }

        public static byte[] ComputeMD5HashOnFileB(string filename)
        {
            FileStream fs = null;
            try
            {
                fs = File.OpenRead(filename);
                byte[] md5hash = md5.ComputeHash(fs);
                fs.Close();
                return md5hash;
            }
            catch (Exception e)
            {
                if (fs != null)
                    fs.Close();
                // Callers must check for null, which marks any failure.
                return null;
            }
        }

        public static string ConvertMD5ByteArrToString(byte[] md5Bytes)
        {
            string retVal = "";
            for (int i = 0; i < md5Bytes.Length; ++i)
            {
                retVal += String.Format("{0:x2}", md5Bytes[i]);
            }
            return retVal;
        }

        public static string ComputeMD5HashOnFile(FileStream fs)
        {
            /*  Expects a file stream that points to the beginning of the
             * file.
             */
            string retVal = "";
            // Reads from the stream's current position to its end.
            byte[] md5hash = md5.ComputeHash(fs);
            for (int i = 0; i < md5hash.Length; ++i)
            {
                retVal += String.Format("{0:x2}", md5hash[i]);
            }
            return retVal;
        }

        private static MD5 md5 = MD5.Create();
    }
}
