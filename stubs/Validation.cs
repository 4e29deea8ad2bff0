// Stand-in for the maker's Velvetra.Dordelin.Validation types, written from their callers.
using System;
using System.Collections.Generic;
using Velvetra.Dordelin.Commons;

namespace Velvetra.Dordelin.Validation
{
    public class CertificateVerificationError
    {
        public int ErrorCode { get; set; }

        public string Message { get; set; }
    }

    public class CertificateVerificationException : VelvetraLibException
    {
        private readonly List<CertificateVerificationError> verificationErrorStack;

        public CertificateVerificationException(short errorCode, string englishMessage, string arabicMessage, List<CertificateVerificationError> verificationErrorStack)
            : base(errorCode, null, englishMessage, arabicMessage, "Certificate Error", "خطأ في الشهادة")
        {
            this.verificationErrorStack = verificationErrorStack;
        }

        public List<CertificateVerificationError> GetVerificationErrorStack()
        {
            return verificationErrorStack;
        }
    }
}
