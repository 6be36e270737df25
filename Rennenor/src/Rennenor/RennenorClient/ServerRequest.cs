/*
 * Fetches a URL with a blocking HTTP GET and returns the whole body, as raw bytes from Get or as
 * UTF-8 text from GetXML. Both read the response stream in 8192-byte chunks until a read returns
 * zero or less. A WebException from the request, which HttpWebRequest also raises for error status
 * codes, gives null from Get and an empty string from GetXML. Callers must check for those values.
 */
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace Rennenor.RennenorClient
{
    static class ServerRequest
    {
        public static byte[] Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException)
            {
                return null;
            }

            Stream input = response.GetResponseStream();
            
            List<byte> data = new List<byte>();
            byte[] buffer = new byte[8192];
            while (true)
            {
                // The loop ends only at end of stream; each chunk is copied byte by byte into the
                // growing list.
                int bytesRead = input.Read(buffer, 0, 8192);
                if (bytesRead <= 0)
                    break;

                for (int i = 0; i < bytesRead; i++)
                    data.Add(buffer[i]);
            }
            // The response is closed only after the full body has been read.
            response.Close();

            return data.ToArray();
        }

        public static string GetXML(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException)
            {
                return "";
            }

            byte[] buffer = new byte[8192];
            // GetMaxCharCount(8192) sizes the char buffer so that one full chunk always decodes
            // into it.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(8192)];
            // One Decoder is reused for every chunk and keeps state between calls, so a multi-byte
            // UTF-8 character split across two reads still decodes correctly.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            Stream input = response.GetResponseStream();
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int read = input.Read(buffer, 0, 8192);
                if (read <= 0)
                    break;

                sb.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
            }
            response.Close();

            return sb.ToString();
        }

    }
}
