// Stand-in for the maker's Velvetra.Dordelin.Commons.VelvetraLibException, written from its callers.
using System;
using System.Collections.Generic;

namespace Velvetra.Dordelin.Commons
{
    public class VelvetraLibException : Exception
    {
        private readonly short errorCode;
        private readonly string englishMessage;
        private readonly string arabicMessage;
        private readonly string englishTitle;
        private readonly string arabicTitle;

        public VelvetraLibException(short errorCode, Exception innerException, string englishMessage, string arabicMessage, string englishTitle, string arabicTitle)
            : base(englishMessage, innerException)
        {
            this.errorCode = errorCode;
            this.englishMessage = englishMessage;
            this.arabicMessage = arabicMessage;
            this.englishTitle = englishTitle;
            this.arabicTitle = arabicTitle;
        }

        public short GetErrorCode()
        {
            return errorCode;
        }

        public string GetUserMessage(string language)
        {
            return language == "ar" ? arabicMessage : englishMessage;
        }

        public string GetMessageTitle(string language)
        {
            return language == "ar" ? arabicTitle : englishTitle;
        }

        public Exception GetOriginalException()
        {
            return InnerException;
        }

        /// <summary>
        /// Reads one "code=message" pair a line; lines without a numeric code are skipped.
        /// </summary>
        public static Dictionary<int, string> ExceptionFileParser(string text)
        {
            var messages = new Dictionary<int, string>();
            foreach (string line in text.Split('\n'))
            {
                int separator = line.IndexOf('=');
                int code;
                if (separator > 0 && int.TryParse(line.Substring(0, separator).Trim(), out code))
                {
                    messages[code] = line.Substring(separator + 1).Trim();
                }
            }
            return messages;
        }

        public static string SearchExceptionList(short errorCode, Dictionary<int, string> messages)
        {
            string message;
            if (messages.TryGetValue(errorCode, out message))
            {
                return message;
            }
            return "Error " + errorCode;
        }
    }
}
