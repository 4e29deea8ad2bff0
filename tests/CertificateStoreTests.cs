using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using App.Certificates;
using Xunit;
using static signsrv.Tests.Client;

namespace signsrv.Tests
{
    public class CertificateStoreTests
    {
        [Fact]
        public void TableHasTheNamesTypeAndExpiryOfEachCertificate()
        {
            // This adds a certificate with a private key to the CurrentUser/My store. The finally
            // block must remove it, or it stays in the user's store after the run.
            X509Certificate2 certificate = AddStoreCertificate("/UID=tuser/O=ACNE Org/CN=Second User");
            try
            {
                DataTable table = CertificateStore.BuildCertificateTable(false);

                // The row is found by the thumbprint in the "URL" column, because the store may
                // hold other certificates too.
                DataRow row = table.Rows.Cast<DataRow>().Single(r => (string)r["URL"] == certificate.Thumbprint);
                Assert.Equal("Second User", row["CommonName"]);
                // The expected Type is the UID part of the subject given above.
                Assert.Equal("tuser", row["Type"]);
                // The expiry is compared as text, so the table must hold a string in this exact
                // format.
                Assert.Equal(certificate.NotAfter.ToString("yyyy/MM/dd HH:mm:ss"), row["ExpirationDate"]);
                Assert.Equal("Test Root CA", row[S(766)]);
                Assert.Contains(certificate.Thumbprint, CertificateStore.GetLoadedCertificates().Select(c => c.Thumbprint));
            }
            finally
            {
                RemoveStoreCertificate(certificate);
            }
        }
    }
}
