/*
 * Carries a hash and a signature as strings, mapped by Json.NET to the JSON keys "hash" and
 * "signature" in both directions.
 */
using Newtonsoft.Json;

namespace App.Certificates
{
    class SignatureInfo
    {
        private string hash;
        private string signature;
        
        [JsonProperty("hash")]
        public string Hash
        {
            get
            {
                return hash;
            }
            set
            {
                hash = value;
            }
        }

        [JsonProperty("signature")]
        public string Signature
        {
            get
            {
                return signature;
            }
            set
            {
                signature = value;
            }
        }
    }
}
