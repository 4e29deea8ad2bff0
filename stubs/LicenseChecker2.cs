// Stand-in for the maker's licence server client Velvetra.Dordelin.Commons.LicenseChecker2: it refuses every licence.
using System.Collections.Generic;
using System.Net;
using Velvetra.Dordelin.License;

namespace Velvetra.Dordelin.Commons
{
    public class LicenseChecker2
    {
        public const short LicenseRefused = 3001;

        public bool allowLicense(string host)
        {
            return false;
        }

        public void sendLicenseToClient(HttpListenerRequest request)
        {
            throw new VelvetraLibException(LicenseRefused, null, "No licence allows this site to use the signature server.", "لا يوجد ترخيص يسمح لهذا الموقع باستخدام خادم التوقيع.", "Licence Error", "خطأ في الترخيص");
        }

        public string getLicenseChallenge(HttpListenerRequest request)
        {
            return null;
        }

        public Dictionary<string, List<OperationDetails>> getOperationsDetails(string token)
        {
            return new Dictionary<string, List<OperationDetails>>();
        }
    }
}
