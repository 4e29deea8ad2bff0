/*
 * Loads a table of length-prefixed UTF-16 strings once, in the static constructor, by passing an
 * embedded resource through ResourceDecryptor. ReadString then returns the string stored at a
 * given byte offset.
 */
using System;

namespace App.Certificates
{
    class StringTable
    {
        internal static readonly byte[] stringData;

        static StringTable()
        {
            if (stringData == null)
            {
                // The resource name is kept Base64 encoded and turned into UTF-8 text before
                // lookup.
                string resourceName = "V2ViU2lnbi5TdHJpbmdUYWJsZQ==";
                byte[] nameBytes = System.Convert.FromBase64String(resourceName);
                resourceName = System.Text.Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                stringData = ResourceDecryptor.Decode(97L, stream);
            }
        }

        internal static string ReadString(int offset)
        {
            int length = 0;
            // The prefix has variable width: top bit clear gives one byte (0 to 127), bits 10 give
            // two bytes with 14 length bits, and bits 11 give four bytes with 30. For example 0x81
            // 0x04 gives (0x01 << 8) | 0x04 = 260 bytes.
            if ((stringData[offset] & 128) == 0)
            {
                length = stringData[offset];
                offset++;
            }
            else if ((stringData[offset] & 64) == 0)
            {
                length = (stringData[offset] & -129) << 8;
                length |= stringData[offset + 1];
                offset += 2;
            }
            else
            {
                length = (stringData[offset] & -193) << 24;
                length |= stringData[offset + 1] << 16;
                length |= stringData[offset + 2] << 8;
                length |= stringData[offset + 3];
                offset += 4;
            }

            if (length < 1)
                return string.Empty;

            // The length counts bytes, not characters, so 260 bytes are 130 characters. Interning
            // makes repeated reads of one offset return the same instance.
            string text = System.Text.Encoding.Unicode.GetString(stringData, offset, length);
            return string.Intern(text);
        }
    }
}
