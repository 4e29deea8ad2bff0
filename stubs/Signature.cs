// Stand-in for the maker's Velvetra.Dordelin.Signature library: software signatures with the certificate's own key (no hardware tokens).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Velvetra.Dordelin.Commons;
using Velvetra.Dordelin.Validation;

namespace Velvetra.Dordelin.Signature
{
    public class Signer
    {
        public byte[] SignData(byte[] data, X509Certificate2 certificate, DateTime signingTime, string algorithm, bool sandbox, bool sha1, string pin)
        {
            return SignCms(data, true, certificate, signingTime, sha1);
        }

        public byte[] SignHash(byte[] hash, X509Certificate2 certificate, DateTime signingTime, string algorithm, bool sandbox, bool sha1, string pin, bool more)
        {
            VerifyValidity(certificate, signingTime);
            string digest = algorithm == null ? (sha1 ? "SHA1" : "SHA256") : algorithm.ToUpperInvariant().Split(new[] { "WITH" }, StringSplitOptions.None)[0].Replace("-", "");
            try
            {
                return certificate.GetRSAPrivateKey().SignHash(hash, new HashAlgorithmName(digest), RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException e)
            {
                throw SigningFailed(e);
            }
        }

        internal static byte[] SignCms(byte[] content, bool detached, X509Certificate2 certificate, DateTime signingTime, bool sha1)
        {
            VerifyValidity(certificate, signingTime);
            try
            {
                SignedCms cms = new SignedCms(new ContentInfo(content), detached);
                CmsSigner signer = new CmsSigner(certificate);
                signer.DigestAlgorithm = new Oid(sha1 ? "1.3.14.3.2.26" : "2.16.840.1.101.3.4.2.1");
                signer.SignedAttributes.Add(new Pkcs9SigningTime(signingTime));
                cms.ComputeSignature(signer);
                return cms.Encode();
            }
            catch (CryptographicException e)
            {
                throw SigningFailed(e);
            }
        }

        private static void VerifyValidity(X509Certificate2 certificate, DateTime signingTime)
        {
            DateTime localTime = signingTime.ToLocalTime();
            if (localTime < certificate.NotBefore || localTime > certificate.NotAfter)
            {
                var error = new CertificateVerificationError { ErrorCode = 5002, Message = "The certificate is not valid at " + signingTime.ToString("o") };
                throw new CertificateVerificationException(5001, "The certificate is not valid.", "الشهادة غير صالحة.", new List<CertificateVerificationError> { error });
            }
        }

        private static VelvetraLibException SigningFailed(CryptographicException e)
        {
            return new VelvetraLibException(5004, e, "The signature could not be made.", "تعذر إنشاء التوقيع.", "Signature Error", "خطأ في التوقيع");
        }
    }

    public static class Login
    {
        public static byte[] login(X509Certificate2 certificate, DateTime time, bool sha1, string pin)
        {
            return Signer.SignCms(Encoding.UTF8.GetBytes(time.ToString("o")), false, certificate, time, sha1);
        }
    }
}
