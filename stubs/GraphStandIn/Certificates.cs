// Part of the stand-in for Microsoft Graph, the sign-in endpoint and the connectivity probe: the
// certificates that let clients reach it by the real host names, and the HTTPS proxy that leads
// them here.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace GraphStandIn
{
    internal static class Certificates
    {
        private static readonly string[] s_hostNames = { "graph.microsoft.com", "login.microsoftonline.com", "clients3.google.com" };

        /// <summary>
        /// Makes a CA, writes it as PEM, and returns a server certificate for the three host
        /// names signed by it, loaded back from its PFX export so that TLS can use its key.
        /// </summary>
        public static X509Certificate2 Create(string caPemPath)
        {
            var now = DateTimeOffset.UtcNow;
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=GraphStandIn CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
            using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
            File.WriteAllText(caPemPath, ca.ExportCertificatePem());

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + s_hostNames[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var host in s_hostNames)
                names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
            using var signed = request.Create(ca, now.AddDays(-1), now.AddDays(29), RandomNumberGenerator.GetBytes(16));
            using var withKey = signed.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        }

        /// <summary>
        /// An HTTP proxy on a loopback port that answers CONNECT with 200 and pipes the bytes to
        /// the HTTPS port. Returns the proxy's port.
        /// </summary>
        public static int StartProxy(int httpsPort)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Tunnel(client, httpsPort);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static async Task Tunnel(TcpClient client, int httpsPort)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    var one = new byte[1];
                    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                        head.Append((char)one[0]);

                    if (!head.ToString().StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
                        return;
                    }

                    using var upstream = new TcpClient();
                    await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    var upstreamStream = upstream.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
                }
                catch (Exception)
                {
                    // The client or the server closed the tunnel.
                }
            }
        }
    }
}
