/*
 * Unpacks an embedded resource stream into a byte array. Four header bytes are read, and a flag
 * byte among them selects DES decryption, deflate decompression, both or neither for the rest of
 * the stream. Both steps write into shared static MemoryStreams, so DecodeSynchronized runs
 * DecodeStream under one lock. Decode calls it directly only if a HostProtectionException is
 * raised. A stored key of all zero bytes is replaced by the executing assembly's public key token.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;

namespace App.Certificates
{
    class ResourceDecryptor
    {
        /// <summary>
        /// Lock object guarding the two shared buffers below.
        /// </summary>
        static readonly object syncRoot = new object();
        static readonly int decryptCapacity;
        static readonly int inflateCapacity;
        /// <summary>
        /// Output buffers reused by every DecodeStream call, which is why calls are serialized on
        /// syncRoot.
        /// </summary>
        static readonly MemoryStream decryptBuffer = null;
        static readonly MemoryStream inflateBuffer = null;
        static readonly byte marker;

        static ResourceDecryptor()
        {
            decryptCapacity = 1147616;
            inflateCapacity = 2576384;

            decryptBuffer = new MemoryStream(0);
            inflateBuffer = new MemoryStream(0);
        }

        static string GetSimpleName(Assembly assembly)
        {
            string name = assembly.FullName;
            int commaIndex = name.IndexOf(',');
            if (commaIndex >= 0)
                name = name.Substring(0, commaIndex);

            return name;
        }

        /// <summary>
        /// Parses the 16 hex digits after the token label as a long; on little-endian platforms
        /// BitConverter gives the bytes lowest first, and the reverse restores written order, so
        /// "0123456789abcdef" becomes 01 23 45 67 89 ab cd ef.
        /// </summary>
        static byte[] GetPublicKeyToken(Assembly assembly)
        {
            // Note: if the Format of the PublicToken has changed in some future version of .NET, then this should be updated.
            try
            {
                string fullName = assembly.FullName;
                int index = fullName.IndexOf("PublicKeyToken=");
                if (index < 0)
                {
                    index = fullName.IndexOf("publickeytoken=");
                }

                if (index < 0)
                    return null;
                
                // 15 is the length of the label; a value starting with n is "null", meaning the
                // assembly has no token.
                index += 15;
                if (fullName[index] == 'n' || fullName[index] == 'N')
                    return null;

                string tokenText = fullName.Substring(index, 16);

                long tokenValue = long.Parse(tokenText, NumberStyles.HexNumber);
                byte[] token = BitConverter.GetBytes(tokenValue);
                Array.Reverse(token);
                return token;
            }
            catch { }
            // Any parse failure, such as fewer than 16 characters after the label, also ends here
            // with null.
            return null;
        }

        internal static byte[] DecodeSynchronized(Stream input)
        {
            lock (syncRoot)
            {
                return DecodeStream(97L, input);
            }
        }

        internal static byte[] Decode(long marker, System.IO.Stream input)
        {
            try
            {
                return DecodeSynchronized(input);
            }
            catch (System.Security.HostProtectionException)
            {
                return DecodeStream(97L, input);
            }
        }

        internal static byte[] DecodeStream(long marker, System.IO.Stream input)
        {
            Stream source = input;
            MemoryStream result = null;

            // ---- Read the sig and details
            for (int i = 1; i < 4; i++)
            {
                // Three header bytes are skipped; the fourth holds the flags in inverted form.
                input.ReadByte();
            }
            ushort flags = (ushort)input.ReadByte();
            // Bit 2 after inversion means encrypted, bit 8 compressed: a stored 0xF5 inverts to
            // 0xFF0A, selecting both. At end of stream ReadByte gives -1, which inverts to 0, so
            // neither step runs.
            flags = (ushort)~flags;
            if ((flags & 2) != 0)
            {
                // encrypted section
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();

                // The IV comes first, then the key, each 8 bytes as DES requires.
                byte[] iv = new byte[8];
                input.Read(iv, 0, 8);
                des.IV = iv;
                byte[] key = new byte[8];
                input.Read(key, 0, 8);
                bool keyIsEmpty = true;
                foreach (byte keyByte in key)
                {
                    if (keyByte != 0)
                    {
                        keyIsEmpty = false;
                        break;
                    }
                }
                if (keyIsEmpty)
                {
                    key = GetPublicKeyToken(System.Reflection.Assembly.GetExecutingAssembly());
                }

                des.Key = key;

                if (decryptBuffer == null)
                {
                    if (decryptCapacity == int.MaxValue)
                    {
                        decryptBuffer.Capacity = (int)input.Length;
                    }
                    else
                    {
                        decryptBuffer.Capacity = decryptCapacity;
                    }
                }
                decryptBuffer.Position = 0;

                ICryptoTransform transform = des.CreateDecryptor();

                int inputBlockSize = transform.InputBlockSize;

                byte[] outputBlock = new byte[transform.OutputBlockSize];
                byte[] inputBlock = new byte[transform.InputBlockSize];

                int position = (int)input.Position;
                int written;
                // Full blocks go through TransformBlock while more than one block remains, leaving
                // the tail for TransformFinalBlock, which handles padding. With 20 header bytes
                // and a 36-byte stream, the loop runs once (28 < 36) and the final call gets 8
                // bytes.
                while (position + inputBlockSize < input.Length)
                {
                    input.Read(inputBlock, 0, inputBlockSize);
                    written = transform.TransformBlock(inputBlock, 0, inputBlockSize, outputBlock, 0);
                    decryptBuffer.Write(outputBlock, 0, written);
                    position += inputBlockSize;
                }
                input.Read(inputBlock, 0, (int)(input.Length - position));
                byte[] finalBlock = transform.TransformFinalBlock(inputBlock, 0, (int)(input.Length - position));
                decryptBuffer.Write(finalBlock, 0, finalBlock.Length);
                // Decompression below reads the decrypted buffer from its start instead of the raw
                // input.
                source = decryptBuffer;
                source.Position = 0;
                result = decryptBuffer;
            }
            if ((flags & 8) != 0)
            {
                // compressed section
                if (inflateBuffer == null)
                {
                    if (inflateCapacity == int.MinValue)
                    {
                        inflateBuffer.Capacity = (int)source.Length * 2;
                    }
                    else
                    {
                        inflateBuffer.Capacity = inflateCapacity;
                    }
                }
                inflateBuffer.Position = 0;

                // Source is the decrypted data when encryption was flagged, otherwise the input
                // just past the flag byte.
                DeflateStream inflater = new DeflateStream(source, CompressionMode.Decompress);
                int chunkSize = 1000;
                byte[] chunk = new byte[chunkSize];
                int read;
                // Reads 1000-byte chunks and stops after the first read that returns fewer than
                // 1000 bytes.
                do
                {
                    read = inflater.Read(chunk, 0, chunkSize);
                    if (read > 0)
                    {
                        inflateBuffer.Write(chunk, 0, read);
                    }
                } 
                while (read >= chunkSize);
                result = inflateBuffer;
            }
            // The buffer written last is returned as a copy; with neither flag set, the rest of
            // the input after the header is returned as is.
            if (result != null)
            {
                return result.ToArray();
            }
            byte[] remaining = new byte[input.Length - input.Position];
            input.Read(remaining, 0, remaining.Length);
            return remaining;
        }
    }
}
