using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using App.Certificates;
using Velvetra.Dordelin.Commons;
using Velvetra.Dordelin.WebSign;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace signsrv.Tests
{
    /// <summary>
    /// Test parallelization is disabled for the assembly because the tests share port 60125, the
    /// Program statics and the user certificate store.
    /// </summary>
    internal static class Client
    {
        internal const string Origin = "https://shop.example";
        /// <summary>
        /// This port differs from the served port 60125, so the listener in WithRequest never
        /// collides with the controller's.
        /// </summary>
        private const string CapturePrefix = "http://localhost:60126/";
        /// <summary>
        /// The controller is created once and never stopped. Later Serve calls reuse it and only
        /// change Program.language.
        /// </summary>
        private static ListenerController controller;

        static Client()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        internal static string S(int offset)
        {
            return StringTable.ReadString(offset);
        }

        /// <summary>
        /// The refusing licence checker is installed before the controller starts, so every
        /// licence-gated method is refused. The language is set anew on each call.
        /// </summary>
        internal static string Serve(string language)
        {
            if (controller == null)
            {
                Program.LicenseChecker = new LicenseChecker2();
                controller = new ListenerController("60125");
            }
            Program.language = language;
            return S(58) + "60125" + S(95);
        }

        /// <summary>Form body from pairs of a string-table offset (the field name) and its value.</summary>
        internal static string Body(params object[] fields)
        {
            // Fields must alternate an int offset and a string value, and an odd last element is
            // dropped. Only values are escaped, not names.
            var pairs = Enumerable.Range(0, fields.Length / 2).Select(i => S((int)fields[2 * i]) + "=" + Uri.EscapeDataString((string)fields[2 * i + 1]));
            return string.Join("&", pairs);
        }

        internal static byte[] Send(string method, string url, string body, out string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // The timeout makes a hung server fail the test instead of blocking it.
            request.Timeout = 20000;
            request.Headers.Add(S(164), Origin);
            if (body != null)
            {
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            // Error replies are read from the body. The server must therefore answer them with a
            // success status, or GetResponse throws WebException.
            using (var response = request.GetResponse())
            using (var copy = new MemoryStream())
            {
                contentType = response.ContentType;
                response.GetResponseStream().CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static string Post(string url, string body)
        {
            string contentType;
            return Encoding.UTF8.GetString(Send(S(841), url, body, out contentType));
        }

        private static string Unwrap(string reply, int start)
        {
            // The reply must start with the text at the given offset and end with that at 3067.
            // Only the part between them is returned.
            Assert.StartsWith(S(start), reply);
            Assert.EndsWith(S(3067), reply);
            return reply.Substring(S(start).Length, reply.Length - S(start).Length - S(3067).Length);
        }

        internal static string Value(string reply)
        {
            // Value decodes standard base64 only, while Error goes through the URL-safe decoder
            // that restores padding.
            return Encoding.UTF8.GetString(Convert.FromBase64String(Unwrap(reply, 3046)));
        }

        /// <summary>The error reply's code and message.</summary>
        internal static string[] Error(string reply)
        {
            string text = Base64Helper.DecodeBase64ToText(Unwrap(reply, 3136));
            // The split is at the first separator only, so a message containing it stays whole. A
            // reply without the separator yields a one-element array.
            return text.Split(new[] { S(1) }, 2, StringSplitOptions.None).Select(part => part.Trim()).ToArray();
        }

        /// <summary>Runs a handler built from a real request with this body, then answers that request.</summary>
        internal static T WithRequest<T>(string body, Func<SignRequestHandler, T> use)
        {
            // SignRequestHandler needs a real HttpListenerRequest, so the body is sent to a
            // temporary listener and the captured request is used.
            var listener = new HttpListener();
            listener.Prefixes.Add(CapturePrefix);
            listener.Start();
            try
            {
                string contentType;
                // The send runs on another task because GetContext blocks until the request
                // arrives, and sending on this thread would never reach it.
                Task send = Task.Run(() => Send(S(841), CapturePrefix, body, out contentType));
                HttpListenerContext context = listener.GetContext();
                var responder = new HttpResponder(context);
                try
                {
                    return use(new SignRequestHandler(context.Request, responder));
                }
                finally
                {
                    // The response is written even when use throws, so the client's GetResponse
                    // returns and send.Wait does not hang until the timeout.
                    responder.WriteResponse("", false);
                    send.Wait();
                }
            }
            finally
            {
                // Closing the listener frees the capture prefix for the next WithRequest.
                listener.Close();
            }
        }

        /// <summary>Adds a certificate with its private key, issued by a test CA, to the CurrentUser/My store.</summary>
        internal static X509Certificate2 AddStoreCertificate(string subject)
        {
            // Each call gets its own temp folder, so keys and files of concurrent or earlier runs
            // never mix. The folder is deleted in the finally block.
            string folder = Path.Combine(Path.GetTempPath(), "signsrv-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj \"/CN=Test Root CA\"");
                // There are at most 8 tries. Each certificate gets serial 1000 + attempt, so a
                // retry never repeats the issuer and serial of one just removed.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    Run(folder, "openssl", "req -newkey rsa:2048 -nodes -keyout user.key -out user.csr -subj \"" + subject + "\"");
                    Run(folder, "openssl", "x509 -req -in user.csr -CA ca.pem -CAkey ca.key -set_serial " + (attempt + 1000) + " -days 30 -out user.pem");
                    Run(folder, "openssl", "pkcs12 -export -inkey user.key -in user.pem -out user.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
                    Run(folder, "certmgr", "-add -c -p pw My user.pfx");
                    var added = new X509Certificate2(Path.Combine(folder, "user.pfx"), "pw");
                    // Mono does not take some RSA keys from its store; such a certificate is made anew.
                    if (CertificateStore.FindCertificateByThumbprint(added.Thumbprint).HasPrivateKey)
                    {
                        return added;
                    }
                    RemoveStoreCertificate(added);
                }
                // This is reached only when all 8 certificates lacked a usable private key in the
                // store.
                throw new InvalidOperationException("No certificate with a usable private key could be added");
            }
            finally
            {
                // The files can go once certmgr has imported the key. The returned certificate was
                // loaded into memory before this.
                Directory.Delete(folder, true);
            }
        }

        internal static void RemoveStoreCertificate(X509Certificate2 certificate)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // ReadWrite is needed because Remove changes the store.
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();
        }

        private static void Run(string folder, string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and block the child process.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The failure message carries the command and its stderr.
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + errors.Result);
            }
        }
    }
}
