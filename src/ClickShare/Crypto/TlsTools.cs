/*
 * Decides whether an HTTPS address presents an acceptable certificate by performing a real TLS
 * handshake. The address check opens a TCP connection to the host, or to the system proxy followed
 * by an HTTP CONNECT tunnel. It then authenticates an SslStream whose callback is
 * ValidateServerCertificate. It returns true only when the handshake, and so that callback,
 * succeed. Malformed or non-HTTPS addresses, connection failures and any exception during
 * tunnelling or the handshake all yield false, and no data is exchanged after the handshake.
 */
using log4net;
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ClickShare.Crypto
{
    internal static class TlsTools
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsValidateMelvorixCertificate(string address)
        {
            Uri uri = null;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            Uri proxy = null;
            using (WebClient client = new WebClient())
            {
                // GetProxy returns the destination itself when the proxy is bypassed, so for a
                // bypassed host proxy equals uri. The connection below then goes straight to that
                // host, and the Uri equality test further on skips the CONNECT step.
                proxy = client.Proxy.GetProxy(uri);
            }

            TcpClient tcpClient;
            try
            {
                if (proxy == null)
                {
                    tcpClient = new TcpClient(uri.Host, uri.Port);
                    Log.Info("Connect to update URL: " + uri.Host);
                }
                else
                {
                    tcpClient = new TcpClient(proxy.DnsSafeHost, proxy.Port);
                    Log.Info("Connect to default proxy URL: " + proxy.DnsSafeHost);
                }
            }
            catch (SocketException e)
            {
                Log.Error("Connect to " + uri.Host + " Failed: " + e.Message);
                return false;
            }

            var sslStream = new SslStream(tcpClient.GetStream(), false, ValidateServerCertificate);
            try
            {
                if (proxy != null && proxy != uri)
                {
                    // Through a proxy, ask it for a tunnel to the host first; the handshake then goes through it
                    var request = Encoding.ASCII.GetBytes($"CONNECT {uri.Host}:{uri.Port} HTTP/1.1\r\nHost: {uri.Host}:{uri.Port}\r\n\r\n");
                    tcpClient.GetStream().Write(request, 0, request.Length);
                    var reply = "";
                    // Reads the proxy reply one byte at a time up to the blank line that ends its
                    // headers, or to the end of the stream, so no byte of the TLS handshake is
                    // consumed. The status line is not examined.
                    for (int b; !reply.EndsWith("\r\n\r\n") && (b = tcpClient.GetStream().ReadByte()) >= 0;)
                    {
                        reply += (char)b;
                    }
                }
                // The name given here is the one the certificate must match for the platform's
                // name check; the callback then applies the CN domain check.
                sslStream.AuthenticateAsClient(uri.Host);
            }
            catch (Exception)
            {
                // Any failure closes the socket and reports false, including a tunnel exception or
                // the AuthenticationException raised when the callback rejects the certificate.
                tcpClient.Close();
                return false;
            }

            tcpClient.Close();
            return true;
        }

        /// <summary>
        /// Rejects any chain or name error reported by the platform. It then splits the subject on
        /// commas and requires every CN component to end with one of the two accepted domain
        /// suffixes. For example, "CN=a.example.org, O=X" yields the tags CN and O; the CN fails
        /// the suffix test, so the result is false. A subject with no CN component passes.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }

            var certArray = certificate.Subject.Split(',');
            foreach (var i in certArray)
            {
                var e = i.Trim();
                var tag = e.Substring(0, e.IndexOf('='));
                if (tag == "CN" && !i.EndsWith(".melvorix.cloud") && !i.EndsWith(".melvorix.com"))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
