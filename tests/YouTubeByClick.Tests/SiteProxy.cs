using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTubeByClick.Tests
{
    /// <summary>
    /// A request the proxy received: the full address (https://host/path?query), method, headers, body.
    /// </summary>
    public class ProxyRequest
    {
        public string Method;
        public string Url;
        /// <summary>
        /// Case-insensitive, so "Range" or "Content-Length" match however the client wrote them. If
        /// a header repeats, the last one read wins.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
    }

    /// <summary>
    /// The defaults give an empty 200 HTML answer. Only Status, ContentType, Body and Headers are
    /// sent.
    /// </summary>
    public class ProxyResponse
    {
        public int Status = 200;
        public string ContentType = "text/html; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static ProxyResponse Text(string body, string contentType = "text/html; charset=utf-8")
        {
            return new ProxyResponse { Body = Encoding.UTF8.GetBytes(body), ContentType = contentType };
        }
    }

    /// <summary>
    /// A proxy on 127.0.0.1 set as WebRequest.DefaultWebProxy, the program's proxy setting: it answers the
    /// http and https addresses a test gives it (CONNECT, then TLS with a certificate it makes itself) and
    /// 404 for any other address. Byte answers honour Range requests.
    /// </summary>
    public sealed class SiteProxy : IDisposable
    {
        /// <summary>
        /// One certificate per run, built once in the static initializer and shared by every proxy.
        /// </summary>
        private static readonly X509Certificate2 Certificate = CreateCertificate();

        private readonly TcpListener m_Listener;
        private readonly ConcurrentDictionary<string, ProxyResponse> m_Answers = new ConcurrentDictionary<string, ProxyResponse>();
        private readonly List<Func<ProxyRequest, ProxyResponse>> m_Handlers = new List<Func<ProxyRequest, ProxyResponse>>();
        private readonly IWebProxy m_OldProxy;

        public readonly ConcurrentQueue<ProxyRequest> Requests = new ConcurrentQueue<ProxyRequest>();

        public SiteProxy()
        {
            // Port 0 lets the system pick a free port, and Port reads it back.
            m_Listener = new TcpListener(IPAddress.Loopback, 0);
            m_Listener.Start();
            // A background thread, so a listener left running never keeps the test process alive.
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            m_OldProxy = WebRequest.DefaultWebProxy;
            // DefaultWebProxy is process-wide. That is why the assembly turns off test
            // parallelization: two proxies at once would replace each other.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
            // The certificate is self-signed, so TLS through the proxy would fail validation
            // without this.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// A later Add for the same address replaces the earlier answer.
        /// </summary>
        public void Add(string url, string body, string contentType = "text/html; charset=utf-8")
        {
            m_Answers[url] = ProxyResponse.Text(body, contentType);
        }

        public void Add(string url, byte[] body, string contentType)
        {
            m_Answers[url] = new ProxyResponse { Body = body, ContentType = contentType };
        }

        /// <summary>
        /// Answers every request for which the handler returns a response (not null).
        /// </summary>
        public void Add(Func<ProxyRequest, ProxyResponse> handler)
        {
            lock (m_Handlers)
            {
                m_Handlers.Add(handler);
            }
        }

        public void Redirect(string url, string location)
        {
            ProxyResponse response = new ProxyResponse { Status = 302 };
            response.Headers["Location"] = location;
            m_Answers[url] = response;
        }

        /// <summary>
        /// Stop in Dispose makes AcceptTcpClient throw, which ends this loop.
        /// </summary>
        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    // One thread per connection, so a slow answer does not stop new connections
                    // from being accepted.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            // A connection closed mid-request ends only that connection. Replies send Connection:
            // close, and the client is disposed after one request.
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    ProxyRequest request = ReadRequest(stream, null);
                    if (request == null)
                    {
                        return;
                    }
                    if (request.Method == "CONNECT")
                    {
                        string host = request.Url.Split(':')[0];
                        WriteAscii(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        SslStream ssl = new SslStream(stream);
                        // The client sees this proxy's certificate in place of the site's.
                        ssl.AuthenticateAsServer(Certificate);
                        stream = ssl;
                        request = ReadRequest(stream, "https://" + host);
                        if (request == null)
                        {
                            return;
                        }
                    }
                    Requests.Enqueue(request);
                    WriteResponse(stream, request, Answer(request));
                }
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }

        private ProxyResponse Answer(ProxyRequest request)
        {
            ProxyResponse response;
            // An exact address wins over handlers. Handlers are tried in the order they were
            // added, and the first non-null answer is used; otherwise the answer is 404.
            if (m_Answers.TryGetValue(request.Url, out response))
            {
                return response;
            }
            lock (m_Handlers)
            {
                foreach (Func<ProxyRequest, ProxyResponse> handler in m_Handlers)
                {
                    response = handler(request);
                    if (response != null)
                    {
                        return response;
                    }
                }
            }
            return new ProxyResponse { Status = 404, Body = Encoding.UTF8.GetBytes("Not found") };
        }

        private static ProxyRequest ReadRequest(Stream stream, string origin)
        {
            string line = ReadLine(stream);
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            // Request line "METHOD target HTTP/1.1". Through a plain proxy the target is already
            // an absolute URL; inside the tunnel it is a path.
            string[] parts = line.Split(' ');
            ProxyRequest request = new ProxyRequest { Method = parts[0], Url = parts[1] };
            string header;
            while (!string.IsNullOrEmpty(header = ReadLine(stream)))
            {
                int colon = header.IndexOf(':');
                request.Headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
            }
            if (origin != null && request.Url.StartsWith("/"))
            {
                request.Url = origin + request.Url;
            }
            string length;
            if (request.Headers.TryGetValue("Content-Length", out length))
            {
                // Reads up to Content-Length bytes. If the connection closes early, the body is
                // cut to what arrived.
                byte[] body = new byte[int.Parse(length)];
                int read = 0;
                while (read < body.Length)
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n == 0)
                    {
                        break;
                    }
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body, 0, read);
            }
            return request;
        }

        /// <summary>
        /// Bytes become chars one to one, so only ASCII lines read correctly. CR is dropped and LF
        /// ends a line. Null comes back only when the stream ends before any byte; a last line
        /// without LF is still returned.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder builder = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    builder.Append((char)b);
                }
            }
            return b < 0 && builder.Length == 0 ? null : builder.ToString();
        }

        private static void WriteResponse(Stream stream, ProxyRequest request, ProxyResponse response)
        {
            byte[] body = response.Body;
            int status = response.Status;
            StringBuilder head = new StringBuilder();
            string range;
            // Ranges apply only to 200 answers, given as "bytes=from-to" or "bytes=from-".
            if (status == 200 && request.Headers.TryGetValue("Range", out range) && range.StartsWith("bytes="))
            {
                string[] bounds = range.Substring(6).Split('-');
                long from = long.Parse(bounds[0]);
                // An end past the body is clamped: "bytes=100-" on 1000 bytes gives 100-999, a
                // 900-byte 206 answer.
                long to = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), body.Length - 1) : body.Length - 1;
                if (from >= body.Length)
                {
                    status = 416;
                    head.Append("Content-Range: bytes */" + body.Length + "\r\n");
                    body = new byte[0];
                }
                else
                {
                    status = 206;
                    head.Append("Content-Range: bytes " + from + "-" + to + "/" + body.Length + "\r\n");
                    byte[] part = new byte[to - from + 1];
                    Array.Copy(body, from, part, 0, part.Length);
                    body = part;
                }
            }
            foreach (KeyValuePair<string, string> pair in response.Headers)
            {
                head.Append(pair.Key + ": " + pair.Value + "\r\n");
            }
            // HEAD gets the Content-Length a GET would have, but no body.
            if (request.Method == "HEAD")
            {
                head.Append("Content-Length: " + body.Length + "\r\n");
                body = new byte[0];
            }
            else
            {
                head.Append("Content-Length: " + body.Length + "\r\n");
            }
            // The reason phrase is only OK or Error, so clients must go by the status code.
            // Accept-Ranges tells downloaders they may resume.
            WriteAscii(stream, "HTTP/1.1 " + status + " " + (status < 400 ? "OK" : "Error") + "\r\nContent-Type: " + response.ContentType + "\r\nAccept-Ranges: bytes\r\nConnection: close\r\n" + head + "\r\n");
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static void WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from a day ago, so a small clock difference does not make it not yet
                // valid.
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                {
                    // Exported to PFX and loaded back so SslStream gets a usable private key,
                    // which the certificate from CreateSelfSigned may lack on Windows. The null
                    // means no password.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        public void Dispose()
        {
            // Restores the proxy set before. Connections already being served finish on their own
            // threads.
            WebRequest.DefaultWebProxy = m_OldProxy;
            m_Listener.Stop();
        }
    }
}
