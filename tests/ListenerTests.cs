using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using App.Certificates;
using Microsoft.Win32;
using Velvetra.Dordelin.Commons;
using Xunit;
using static signsrv.Tests.Client;

namespace signsrv.Tests
{
    public class ListenerTests
    {
        /// <summary>
        /// The stub licence checker refuses every licence, so each of these methods must answer
        /// with LicenseRefused and a non-empty message.
        /// </summary>
        [Theory]
        [InlineData(1152)]
        [InlineData(1176)]
        [InlineData(1207)]
        [InlineData(1240)]
        public void LicenceGatedMethodsGetTheLicenceErrorReply(int method)
        {
            // This goes through the running controller, so the refusal comes back as an error
            // reply rather than an exception.
            string[] error = Error(Post(Serve("en"), Body(1024, S(method))));

            Assert.Equal(LicenseChecker2.LicenseRefused.ToString(), error[0]);
            Assert.NotEmpty(error[1]);
        }

        [Fact]
        public void VersionIsReadFromTheRegistry()
        {
            // The key is created under LocalMachine, so this test needs write access there. It is
            // deleted again in the finally block.
            string keyName = S(490) + "26";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(S(521), "4.2.7");
            }
            try
            {
                Assert.Equal("4.2.7", Value(Post(Serve("en"), Body(1024, S(521)))));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
            // Once the key is gone the version is an empty value, not an error reply.
            Assert.Equal("", Value(Post(Serve("en"), Body(1024, S(521)))));
        }

        [Fact]
        public void UnknownMethodGetsTheUnknownCallReply()
        {
            // An unknown method gives a reply with no separator, so Error returns one part only.
            Assert.Equal(new[] { S(1408) }, Error(Post(Serve("en"), Body(1024, "sing"))));
        }

        [Theory]
        [InlineData("en", "No certificate was chosen.", 98)]
        [InlineData("ar", "لم يتم اختيار شهادة.", 133)]
        public void ErrorRepliesAreInTheCallersLanguage(string language, string message, int title)
        {
            // The body has no certificate field, and its data value has no '=' padding.
            string body = Body(1024, S(1187), 850, "1", 922, "ZGF0YQ");

            Assert.Equal(new[] { "1022", message }, Error(Post(Serve(language), body)));
            // The same body run through the handler directly must raise an exception whose message
            // and title follow the caller's language.
            var raised = Assert.Throws<ListenerException>(() => WithRequest(body, handler => { handler.Handle(); return 0; }));
            Assert.Equal(message, raised.GetUserMessage(language));
            Assert.Equal(S(title), raised.GetMessageTitle(language));
        }

        [Fact]
        public void SignRequestsAreCheckedBeforeTheLicencedOperation()
        {
            X509Certificate2 certificate = AddStoreCertificate("/CN=Sign Test");
            try
            {
                string url = Serve("en");
                // Each call leaves out or changes one field compared with the first. The codes
                // therefore show which check answers for which field.
                Assert.Equal("1044", Error(Post(url, Body(1024, S(1187), 850, "1", 1003, certificate.Thumbprint, 922, "ZGF0YQ")))[0]);
                Assert.Equal("1044", Error(Post(url, Body(1024, S(1196), 1003, certificate.Thumbprint)))[0]);
                Assert.Equal("1002", Error(Post(url, Body(1024, S(1187), 850, "1", 1003, certificate.Thumbprint)))[0]);
                // A thumbprint field holding the text at 1436 gives 1022, the same code as no
                // certificate field at all. Forty zeros give 1032.
                Assert.Equal("1022", Error(Post(url, Body(1024, S(1187), 850, "1", 1003, S(1436), 922, "ZGF0YQ")))[0]);
                Assert.Equal("1032", Error(Post(url, Body(1024, S(1187), 850, "1", 1003, new string('0', 40), 922, "ZGF0YQ")))[0]);
            }
            finally
            {
                RemoveStoreCertificate(certificate);
            }
        }

        [Fact]
        public void LogoIsServedAsPng()
        {
            string contentType;
            // The trailing '/' is trimmed before the path is appended. The extra query parameter
            // shows that unknown parameters still get the logo.
            byte[] png = Send(S(1063), Serve("en").TrimEnd('/') + S(1073) + "?" + S(1070) + "=1&x=2", null, out contentType);

            Assert.Equal(S(3072), contentType);
            using (Image image = Image.FromStream(new MemoryStream(png)))
            {
                // The bytes are decoded as well, so a PNG content type over other data fails.
                Assert.Equal(ImageFormat.Png, image.RawFormat);
            }
        }
    }
}
