// Stand-in for the maker's Velvetra.Dordelin.Commons.Methods, written from its callers.
using System.Security.Cryptography;

namespace Velvetra.Dordelin.Commons
{
    public static class Methods
    {
        public static byte[] ComputeTheDualHash(byte[] attributes, byte[] header)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] attributesHash = sha256.ComputeHash(attributes);
                byte[] headerHash = sha256.ComputeHash(header);
                byte[] both = new byte[attributesHash.Length + headerHash.Length];
                attributesHash.CopyTo(both, 0);
                headerHash.CopyTo(both, attributesHash.Length);
                return sha256.ComputeHash(both);
            }
        }
    }
}
