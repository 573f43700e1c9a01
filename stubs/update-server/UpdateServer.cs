// Stand-in for the update server that Core.FetchManifest and Core.Download call, which can't be had here.
// Serves a folder over HTTPS on 127.0.0.1:443: GET /version.php (query ignored) from FOLDER/version.php and
// GET /updates/NAME from FOLDER/updates/NAME, with status 200 and Content-Length; anything else is 404.
// Usage: mono UpdateServer.exe FOLDER CERTIFICATE.p12 (started by the script "start" beside this file).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SixerUpdates.Stubs
{
    public static class UpdateServer
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            X509Certificate2 certificate = new X509Certificate2(args[1], "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            Console.WriteLine("Serving " + folder + " on https://127.0.0.1:443/");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, folder, certificate)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, string folder, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                using (SslStream tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    StreamReader reader = new StreamReader(tls, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string path = request.Length == 3 && request[0] == "GET" ? request[1].Split('?')[0] : "", file = null;
                    string name = path.StartsWith("/updates/") ? Uri.UnescapeDataString(path.Substring(9)) : "";
                    if (path == "/version.php") file = Path.Combine(folder, "version.php");
                    else if (name.Length > 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0 && name != "." && name != "..") file = Path.Combine(folder, "updates", name);
                    bool found = file != null && File.Exists(file);
                    Console.WriteLine((request.Length > 1 ? request[1] : "?") + (found ? " 200" : " 404"));
                    byte[] body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not found");
                    byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(head, 0, head.Length);
                    tls.Write(body, 0, body.Length);
                    tls.Flush();
                }
            }
            catch (Exception e) { Console.WriteLine("Connection failed: " + e.Message); }
        }
    }
}
