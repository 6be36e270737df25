// Stand-in for the update server that the update client and Update_Installer talk to (Ping.php,
// QueryPatch.php and the patch files it names). The real server cannot be had here. This one
// computes every answer from a folder: <patchesFolder>/patches.xml lists the patches, and the
// patch files lie beside it.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace UpdateServer
{
    public static class UpdateServer
    {
        public static void Main(string[] args)
        {
            Start(Convert.ToInt32(args[0]), args[1]);
            Console.WriteLine("Update server stand-in listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static TcpListener Start(int port, string patchesFolder)
        {
            // loopback only; any host name is answered, so that requests sent through a proxy
            // setting (which name the real server's host) reach it
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            Thread thread = new Thread(() => Serve(listener, patchesFolder));
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Serve(TcpListener listener, string patchesFolder)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(client, patchesFolder));
            }
        }

        private static void Answer(TcpClient client, string patchesFolder)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // "GET <path or absolute URL> HTTP/1.1", then the headers up to a blank line
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = reader.ReadLine().Split(' ');
                string host = "localhost";
                for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                {
                    if (header.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = header.Substring(5).Trim();
                }
                Uri url = new Uri(new Uri("http://" + host), requestLine[1]);

                string status = "200 OK";
                byte[] body;
                string filePath = Path.Combine(patchesFolder, Path.GetFileName(url.AbsolutePath));
                if (url.AbsolutePath.EndsWith("/Ping.php"))
                {
                    body = Reply(true, new XElement("data", new XElement("message", "Update server is up.")));
                }
                else if (url.AbsolutePath.EndsWith("/QueryPatch.php"))
                {
                    body = QueryPatch(url, patchesFolder);
                }
                else if (url.AbsolutePath.StartsWith("/files/") && File.Exists(filePath))
                {
                    body = File.ReadAllBytes(filePath);
                }
                else
                {
                    status = "404 Not Found";
                    body = new byte[0];
                }

                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length
                    + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        private static byte[] QueryPatch(Uri url, string patchesFolder)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
            string appName = query["app_name"];
            string platform = query["platform"];
            bool publicOnly = query["public_only"] == "1";
            int curVersion;
            if (string.IsNullOrEmpty(appName) || !int.TryParse(query["cur_version"], out curVersion))
            {
                return Reply(false, null);
            }

            string filesUrl = url.GetLeftPart(UriPartial.Authority) + "/files/";
            XElement data = new XElement("data");
            var patches = XDocument.Load(Path.Combine(patchesFolder, "patches.xml")).Root.Elements("patch")
                .Where(p => (string)p.Element("app_name") == appName && (string)p.Element("platform") == platform)
                .Where(p => (int)p.Element("version") > curVersion && (int)p.Element("min_ver_req") <= curVersion)
                .Where(p => !publicOnly || (string)p.Element("public") == "1")
                .OrderBy(p => (int)p.Element("version"));

            foreach (XElement patch in patches)
            {
                string file = (string)patch.Element("file");
                byte[] fileData = File.ReadAllBytes(Path.Combine(patchesFolder, file));
                string hash = string.Concat(MD5.Create().ComputeHash(fileData).Select(b => b.ToString("x2")));

                data.Add(new XElement("patch",
                    patch.Element("id"), patch.Element("app_name"), patch.Element("platform"),
                    patch.Element("version"), patch.Element("version_user_readable"),
                    new XElement("patch_file_url", filesUrl + file),
                    new XElement("patch_file_size", fileData.Length),
                    new XElement("patch_file_hash", hash),
                    patch.Element("min_ver_req")));
            }

            return Reply(true, data);
        }

        private static byte[] Reply(bool result, XElement data)
        {
            XElement reply = new XElement("rennenor_reply", new XElement("result", result ? "true" : "false"), data);
            return Encoding.UTF8.GetBytes(reply.ToString());
        }
    }
}
