/*
 * Runs a loopback HTTP proxy that forwards each client request upstream and stores the request
 * bytes and response bytes as one session. Start accepts connections on a background thread and
 * gives each client its own thread in Handle. Plain requests go to the origin or to the system
 * gateway. CONNECT requests are either relayed blindly or, while DecryptCert is set, re-terminated
 * as TLS on both sides so the inner request is captured too. Record appends under a lock on
 * Sessions, which Save also holds while it writes the pairs into a zip archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FiddlerCap2
{
    // The local proxy: records each request and its response as one session
    class CaptureProxy
    {
        /// <summary>
        /// Each entry holds the request bytes at index 0 and the response bytes at index 1, in the
        /// order the handlers finished.
        /// </summary>
        public readonly List<byte[][]> Sessions = new List<byte[][]>();
        public event Action SessionCompleted;
        // While set, CONNECT tunnels are decrypted with this certificate
        public X509Certificate2 DecryptCert;
        TcpListener listener;

        /// <summary>
        /// Port 0 picks a free port, and the bound port is returned. The accept loop ends when
        /// AcceptTcpClient throws, for example after Stop. Connections already being handled keep
        /// running.
        /// </summary>
        public int Start(int port)
        {
            TcpListener l = listener = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = l.AcceptTcpClient();
                        new Thread(() => Handle(c)) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        public void Stop() => listener?.Stop();

        void Handle(TcpClient c)
        {
            using (c)
            try
            {
                Stream s = c.GetStream(), up;
                string head = ReadHead(s);
                // The whole head is split on spaces, so line[0] is the method and line[1] the
                // target. Joining the pieces back with spaces restores the head exactly, with only
                // line[1] possibly replaced.
                string[] line = head.Split(' ');
                if (line[0] == "CONNECT")
                {
                    Uri host = new Uri("https://" + line[1]);
                    byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                    s.Write(ok, 0, ok.Length);
                    // The CONNECT head and the 200 reply are recorded as a session of their own,
                    // before any tunnelled traffic.
                    Record(Encoding.ASCII.GetBytes(head), ok);
                    up = new TcpClient(host.Host, host.Port).GetStream();
                    if (DecryptCert == null)
                    {
                        // Without a certificate, bytes are relayed both ways until either
                        // direction finishes, and nothing inside the tunnel is recorded.
                        using (up) Task.WaitAny(s.CopyToAsync(up), up.CopyToAsync(s));
                        return;
                    }
                    // The client side is authenticated first with DecryptCert, then the upstream
                    // side is checked against the CONNECT host name. The inner request head is
                    // then read and passes through the same forwarding path as a plain request.
                    SslStream client = new SslStream(s), server = new SslStream(up);
                    client.AuthenticateAsServer(DecryptCert);
                    server.AuthenticateAsClient(host.Host);
                    s = client;
                    up = server;
                    head = ReadHead(s);
                    line = head.Split(' ');
                }
                else
                {
                    Uri uri = new Uri(line[1]);
                    Uri gateway = WebRequest.GetSystemWebProxy().GetProxy(uri);
                    up = new TcpClient(gateway.Host, gateway.Port).GetStream();
                    if (gateway == uri) line[1] = uri.PathAndQuery;
                }
                using (up)
                {
                    byte[] body = ReadBody(s, head);
                    // Connection and Proxy-Connection lines are dropped. Then "Connection: close"
                    // is inserted before the final CRLF, so the upstream server closes after one
                    // response and CopyTo below can read until end of stream.
                    string fwd = Regex.Replace(string.Join(" ", line), @"^(Proxy-)?Connection:.*\r\n", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    byte[] request = Encoding.ASCII.GetBytes(fwd.Insert(fwd.Length - 2, "Connection: close\r\n")).Concat(body).ToArray();
                    up.Write(request, 0, request.Length);
                    MemoryStream response = new MemoryStream();
                    up.CopyTo(response);
                    // The recorded request is the client's original head plus body, not the
                    // rewritten one.
                    Record(Encoding.ASCII.GetBytes(head).Concat(body).ToArray(), response.ToArray());
                    response.WriteTo(s);
                }
            }
            catch { }
        }

        void Record(byte[] request, byte[] response)
        {
            lock (Sessions) Sessions.Add(new[] { request, response });
            SessionCompleted?.Invoke();
        }

        /// <summary>
        /// The head is read one byte at a time, so no body bytes are consumed. Each byte becomes
        /// one char. If the stream ends first, EndOfStreamException is thrown, and Handle swallows
        /// it.
        /// </summary>
        internal static string ReadHead(Stream s)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                head.Append((char)b);
            }
            return head.ToString();
        }

        /// <summary>
        /// The body length comes from a Content-Length line anywhere in the head, matched
        /// case-insensitively. If that line is missing, nothing is read. The BinaryReader is not
        /// disposed, so the stream stays open.
        /// </summary>
        internal static byte[] ReadBody(Stream s, string head)
        {
            Match m = Regex.Match(head, @"^Content-Length: *(\d+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return new BinaryReader(s).ReadBytes(m.Success ? int.Parse(m.Groups[1].Value) : 0);
        }

        /// <summary>
        /// Session i is written as raw/NN_c.txt (request) and raw/NN_s.txt (response), numbered
        /// from 01, so index 0 gives raw/01_c.txt and raw/01_s.txt. Holding the lock blocks new
        /// Records until writing ends. The saved count is returned.
        /// </summary>
        public int Save(string path)
        {
            using (ZipArchive saz = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            lock (Sessions)
            {
                for (int i = 0; i < Sessions.Count; i++)
                    for (int j = 0; j < 2; j++)
                        using (Stream e = saz.CreateEntry(string.Format("raw/{0:00}_{1}.txt", i + 1, "cs"[j])).Open())
                            e.Write(Sessions[i][j], 0, Sessions[i][j].Length);
                return Sessions.Count;
            }
        }
    }
}
