/*
 * Holds two separate lists of byte arrays, each behind a read/write property whose setter replaces
 * the whole list reference. Both lists start empty rather than null, so callers can add to them
 * without assigning one first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace App.Certificates
{
    class BlobStore
    {
        private System.Collections.Generic.List<byte[]> firstBlobs = new System.Collections.Generic.List<byte[]>();

        private System.Collections.Generic.List<byte[]> secondBlobs = new System.Collections.Generic.List<byte[]>();

        public System.Collections.Generic.List<byte[]> FirstBlobs
        {
            get
            {
                return firstBlobs;
            }
            set
            {
                firstBlobs = value;
            }
        }

        public System.Collections.Generic.List<byte[]> SecondBlobs
        {
            get
            {
                return secondBlobs;
            }
            set
            {
                secondBlobs = value;
            }
        }
    }
}
