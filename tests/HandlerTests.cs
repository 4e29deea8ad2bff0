using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static signsrv.Tests.Client;

namespace signsrv.Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// The detail keys are the '|'-separated alternatives inside the first parenthesised group
        /// of the string at 2143. Only indexes 0 and 2 are used here.
        /// </summary>
        private static readonly string[] DetailKeys = Regex.Match(S(2143), @"\(([^)]*)\)").Groups[1].Value.Split('|');

        private static string Document(string text)
        {
            // The placeholders become the real keys, so test documents follow whatever the string
            // table holds.
            return text.Replace("KEY0", DetailKeys[0]).Replace("KEY2", DetailKeys[2]);
        }

        /// <summary>A body for the method with a JSON list of items whose hash is that of the data, or a wrong one.</summary>
        private static string ListBody(int method, bool rightHash, params string[] items)
        {
            var list = new JArray(items.Select(item =>
            {
                byte[] data = Encoding.UTF8.GetBytes(item);
                // The wrong hash is taken over the data plus a trailing space, so only the hash is
                // wrong and the data sent stays the same.
                byte[] hash = SHA256.Create().ComputeHash(rightHash ? data : Encoding.UTF8.GetBytes(item + " "));
                return new JObject(new JProperty(S(913), Convert.ToBase64String(hash)), new JProperty(S(922), Convert.ToBase64String(data)));
            }));
            // Each item carries a base64 hash and base64 data. The whole JSON list is then
            // base64-encoded again into field 931.
            return Body(1024, S(method), 931, Convert.ToBase64String(Encoding.UTF8.GetBytes(list.ToString())));
        }

        /// <summary>
        /// The handler must throw ListenerException, and its error code is returned. Any other
        /// outcome fails the test.
        /// </summary>
        private static short RaisedCode(string body, Func<SignRequestHandler, object> use)
        {
            return Assert.Throws<ListenerException>(() => WithRequest(body, use)).GetErrorCode();
        }

        [Fact]
        public void VerifySignaturesComparesEachHashWithItsJsonData()
        {
            Assert.True(WithRequest(ListBody(1207, true, "{\"a\":1}", "[1,2]"), handler => handler.VerifySignatures()));
            Assert.False(WithRequest(ListBody(1207, false, "{\"a\":1}"), handler => handler.VerifySignatures()));
            // Data that is not JSON raises 1045, whereas a hash mismatch only returns false.
            Assert.Equal(1045, RaisedCode(ListBody(1207, true, "plain text"), handler => handler.VerifySignatures()));
        }

        [Fact]
        public void SignAllHashesListsTheDetailsOfEachDocument()
        {
            string first = Document("\"DOCUMENTTYPE\"\"I\"\"KEY0\"\"123\"\"KEY2\"\"50\"");
            string second = Document("\"KEY2\"\"7\"");

            // The reply is a JSON array with one string per document, in input order.
            string details = WithRequest(ListBody(1240, true, first, second), handler => handler.SignAllHashes());

            Func<string, string, string> line = (key, value) => S(2441).Replace(S(2706), key).Replace(S(2715), value) + S(9);
            // Pairs whose key is not a detail key go into one leading line, with each key and each
            // value followed by the text at 2728.
            string others = S(2468).Replace(S(2693), "DOCUMENTTYPE" + S(2728) + "I" + S(2728)) + S(9);
            Assert.Equal(new[] { others + line(DetailKeys[0], "123") + line(DetailKeys[2], "50"), line(DetailKeys[2], "7") }, JsonConvert.DeserializeObject<string[]>(details));
        }

        [Fact]
        public void SignAllHashesRefusesWrongHashesAndOtherData()
        {
            string document = Document("\"KEY0\"\"123\"");

            // Here a wrong hash raises 1048 instead of returning false. A JSON object and an
            // unknown key both raise 1045.
            Assert.Equal(1048, RaisedCode(ListBody(1240, false, document), handler => handler.SignAllHashes()));
            Assert.Equal(1045, RaisedCode(ListBody(1240, true, "{\"a\":1}"), handler => handler.SignAllHashes()));
            Assert.Equal(1045, RaisedCode(ListBody(1240, true, "\"NAME\"\"123\""), handler => handler.SignAllHashes()));
        }
    }
}
