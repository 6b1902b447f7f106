/*
 * xUnit tests that drive the proxy on free loopback ports against an origin that echoes back the
 * request head and body it received after a fixed status line. Because of the echo, each response
 * shows exactly what the proxy forwarded. The tests cover direct forwarding and .saz output, blind
 * CONNECT tunnels, decrypted tunnels, forwarding through a gateway, and non-empty resource
 * strings. The certificate is loaded from the working directory and serves both the decrypting
 * proxy and the TLS origin.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using FiddlerCap2;
using Xunit;

public class CaptureProxyTests
{
    static readonly X509Certificate2 Cert = new X509Certificate2("FiddlerCap.pfx");

    // A loopback origin that answers with the request it got
    static int Origin(bool tls)
    {
        // Port 0 gives a free port. The single thread serves connections one after another,
        // answering one request each and then closing, which ends the proxy's read-to-close.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        new Thread(() =>
        {
            while (true)
            {
                Stream s = l.AcceptTcpClient().GetStream();
                if (tls)
                {
                    var t = new SslStream(s);
                    t.AuthenticateAsServer(Cert);
                    s = t;
                }
                string head = CaptureProxy.ReadHead(s);
                Write(s, "HTTP/1.1 200 OK\r\n\r\n" + head + Encoding.ASCII.GetString(CaptureProxy.ReadBody(s, head)));
                s.Close();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    static void Write(Stream s, string text)
    {
        byte[] b = Encoding.ASCII.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    static string Send(Stream s, string request)
    {
        Write(s, request);
        // Reads until the proxy closes the connection, which it does after one response.
        return new StreamReader(s).ReadToEnd();
    }

    static Stream Connect(CaptureProxy proxy, string origin)
    {
        // Every call starts a new listener on the same proxy object. The returned stream is
        // positioned just after the 200 reply head.
        Stream s = new TcpClient("127.0.0.1", proxy.Start(0)).GetStream();
        Write(s, "CONNECT " + origin + " HTTP/1.1\r\n\r\n");
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", CaptureProxy.ReadHead(s));
        return s;
    }

    [Fact]
    public void RecordsRequestsAndSavesThemAsSaz()
    {
        var proxy = new CaptureProxy();
        int port = proxy.Start(0);
        string url = "http://127.0.0.1:" + Origin(false) + "/";
        string get = "GET " + url + "a HTTP/1.1\r\nProxy-Connection: keep-alive\r\n\r\n";
        string post = "POST " + url + "b HTTP/1.1\r\nContent-Length: 4\r\n\r\nbody";
        // Each Send waits for the whole response, and Record runs before the response is written
        // back. So the two sessions are stored in this order.
        string got = Send(new TcpClient("127.0.0.1", port).GetStream(), get);
        string posted = Send(new TcpClient("127.0.0.1", port).GetStream(), post);
        // The echo shows the path-form target, Proxy-Connection removed and Connection: close
        // added.
        Assert.Equal("HTTP/1.1 200 OK\r\n\r\nGET /a HTTP/1.1\r\nConnection: close\r\n\r\n", got);
        Assert.EndsWith("POST /b HTTP/1.1\r\nContent-Length: 4\r\nConnection: close\r\n\r\nbody", posted);
        string path = Path.GetTempFileName();
        Assert.Equal(2, proxy.Save(path));
        using (var saz = new ZipArchive(File.OpenRead(path)))
        {
            Assert.Equal(new[] { "raw/01_c.txt", "raw/01_s.txt", "raw/02_c.txt", "raw/02_s.txt" }, saz.Entries.Select(e => e.FullName));
            // The archive holds the client's original requests, with absolute URLs and headers
            // intact, beside the echoed responses.
            Assert.Equal(new[] { get, got, post, posted }, saz.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }
    }

    [Fact]
    public void TunnelsConnect()
    {
        var proxy = new CaptureProxy();
        Stream s = Connect(proxy, "localhost:" + Origin(false));
        // Without a certificate, the inner request reaches the origin unchanged and only the
        // CONNECT is recorded.
        Assert.EndsWith("\r\n\r\nGET /t HTTP/1.1\r\n\r\n", Send(s, "GET /t HTTP/1.1\r\n\r\n"));
        Assert.StartsWith("CONNECT", Encoding.ASCII.GetString(proxy.Sessions.Single()[0]));
    }

    [Fact]
    public void DecryptsConnect()
    {
        // Mono trusts Cert, which names localhost only
        dynamic tls = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security").GetProperty("DefaultSettings").GetValue(null);
        // The settings object is reached by reflection, so the test depends on the Mono.Security
        // type being loadable.
        tls.TrustAnchors = new X509CertificateCollection { Cert };
        var proxy = new CaptureProxy { DecryptCert = Cert };
        var s = new SslStream(Connect(proxy, "localhost:" + Origin(true)));
        s.AuthenticateAsClient("localhost");
        string got = Send(s, "GET /d HTTP/1.1\r\n\r\n");
        Assert.EndsWith("\r\n\r\nGET /d HTTP/1.1\r\nConnection: close\r\n\r\n", got);
        // Last is used because the CONNECT session is recorded before the decrypted one.
        Assert.Equal(new[] { "GET /d HTTP/1.1\r\n\r\n", got }, proxy.Sessions.Last().Select(b => Encoding.ASCII.GetString(b)));
        s = new SslStream(Connect(proxy, "127.0.0.1:" + Origin(true)));
        s.AuthenticateAsClient("localhost");
        Assert.Empty(Send(s, "GET /d HTTP/1.1\r\n\r\n"));
    }

    [Fact]
    public void SendsThroughTheSystemGateway()
    {
        // Pointing http_proxy at the echo origin makes it the system gateway, so the unresolvable
        // test host is never contacted and the absolute target is kept.
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Origin(false));
        string got = Send(new TcpClient("127.0.0.1", new CaptureProxy().Start(0)).GetStream(), "GET http://fiddlercap.test/g HTTP/1.1\r\n\r\n");
        Environment.SetEnvironmentVariable("http_proxy", null);
        Assert.EndsWith("\r\n\r\nGET http://fiddlercap.test/g HTTP/1.1\r\nConnection: close\r\n\r\n", got);
    }

    [Fact]
    public void EveryStringIsThere()
    {
        // Resource string properties are static and non-public, so they are found by reflection
        // and each must hold text.
        foreach (PropertyInfo p in typeof(LOCSTRINGS.Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)))
            Assert.NotEmpty((string)p.GetValue(null));
    }
}
