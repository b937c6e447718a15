// Stand-in for the application market's server, which can't be had here. It serves the files of a
// folder as they are, and answers a folder's address (ending in /) with the <Files> list of every
// file under it: its path relative to the folder, its MD5 and its size, computed from the disk.
// Anything else answers 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MarketServer
{
    public class MarketServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public MarketServer(string root, string prefix)
        {
            _root = Path.GetFullPath(root);
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return; // the listener was stopped
            }
            _listener.BeginGetContext(OnRequest, null);
            using (var response = context.Response)
            {
                var path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                byte[] body;
                if (path.EndsWith("/") && Directory.Exists(path))
                {
                    body = Encoding.UTF8.GetBytes(FileList(path).ToString());
                }
                else if (File.Exists(path))
                {
                    body = File.ReadAllBytes(path);
                }
                else
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static XElement FileList(string folder)
        {
            return new XElement("Files", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file =>
                new XElement("File",
                    new XAttribute("Path", file.Substring(folder.Length).Replace('\\', '/')),
                    new XAttribute("Md5", Md5(file)),
                    new XAttribute("Size", new FileInfo(file).Length))));
        }

        private static string Md5(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 1 ? args[1] : "http://localhost:8080/";
            using (new MarketServer(args[0], prefix))
            {
                Console.WriteLine("Serving {0} at {1}", Path.GetFullPath(args[0]), prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
