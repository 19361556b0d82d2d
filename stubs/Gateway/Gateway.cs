// Stand-in for the MDE gateways and the MMA's proxy: on 127.0.0.1 at the port it is given, it takes CONNECT, then TLS 1.2
// with a self-signed *.microsoft.com certificate whose PEM it writes to the file it is given, and answers GET /test with
// 200 and a short text, any other path with 404. It prints each request line.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Gateway
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var request = new CertificateRequest("CN=MDE Gateway Stand-in", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("*.microsoft.com");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            File.WriteAllText(args[1], certificate.ExportCertificatePem());
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, certificate));
            }
        }

        private static void Serve(TcpClient client, X509Certificate2 certificate)
        {
            using (client)
            {
                NetworkStream network = client.GetStream();
                Console.WriteLine(ReadHead(network));
                Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                // A real CONNECT proxy tunnels bytes to the host it names; this stub ignores that
                // host and ends TLS itself.
                using (var tls = new SslStream(network))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string get = ReadHead(tls);
                    Console.WriteLine(get);
                    bool found = get.StartsWith("GET /test ");
                    string body = found ? "OK" : "Not Found";
                    Write(tls, (found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                }
            }
        }

        // Reads a request's head up to its blank line and returns its first line.
        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n") && stream.ReadByte() is int next && next >= 0)
            {
                head.Append((char)next);
            }
            return head.ToString().Split("\r\n")[0];
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
