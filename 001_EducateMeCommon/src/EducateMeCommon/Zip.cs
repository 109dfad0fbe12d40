using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace EducateMeCommon
{
    /// <summary>
    /// A module that allows us to compress our byte data into a file \ stream.
    /// Useful for data transmission.
    /// </summary>
    public static class Zip
    {
        /// <summary>
        /// Compresses a byte array into a memory stream of compressed bytes.
        /// Useful for data transmission.
        /// </summary>
        /// <returns>A memory stream containing the compressed data.</returns>
        /// <param name="data">A byte array with your raw data</param>
        public static MemoryStream Compress(byte[] data) 
        {

            // Must stay open after the gzip stream closes, hence leaveOpen true below.
            MemoryStream ms = new MemoryStream();
       
            // leave the memory stream open once the gzip stream is closed
            GZipStream zippedStream = new GZipStream(ms, CompressionMode.Compress, true);
            // write data
            zippedStream.Write(data, 0, data.Length);
            // clean up.
            zippedStream.Close(); zippedStream.Dispose();
            // Rewinds so the caller reads from the start of the compressed data.
            ms.Position = 0;

            return ms;

        }

        /// <summary>
        /// Decompresses a byte array of compressed data into uncompressed bytes.
        /// </summary>
        /// <param name="data">A byte array with the compressed data.</param>
        /// <returns>A MemoryStream with uncompressed data</returns>
        public static MemoryStream Decompress(byte[] data)
        {
            // Works on a copy, so the caller's array is untouched; the gzip stream owns and closes
            // this stream.
            MemoryStream ms = new MemoryStream((byte[])data.Clone());
            
            // decompress.
            GZipStream zippedStream = new GZipStream(ms, CompressionMode.Decompress, false);
     
            return ReadAllBytes(zippedStream);

        }

        /// <summary>
        /// Reads bytes from a gzip stream.  Useful for file reading.
        /// </summary>
        /// <param name="z">A Gzip stream.</param>
        /// <returns>A memorystream object with all the bytes in the gzip stream.</returns>
        private static MemoryStream ReadAllBytes(GZipStream z)
        {
            const int bufferSize = 1024;
            byte[] buffer = new byte[bufferSize];
            MemoryStream ms = new MemoryStream();
            int lastSize;
            do
            {
                lastSize = z.Read(buffer, 0, bufferSize);
                ms.Write(buffer, 0, lastSize);
            }
            while (lastSize > 0);

            z.Close(); z.Dispose();
            ms.Position = 0;

            return ms;
        }

        /// <summary>
        /// Computes the MD5 hash of a string using available .net modules.
        /// </summary>
        /// <param name="text">the text to hash</param>
        /// <returns>The hash of <c>text</c></returns>
        public static string EncodeMD5(string text)
        {
            // encode text into array of bytes
            byte[] bytes = System.Text.Encoding.Default.GetBytes(text);
            
            // pass to byte array version.
            return EncodeMD5(bytes);
        }

        /// <summary>
        /// Computes the MD5 hash of a byte array using available .net modules.
        /// </summary>
        /// <param name="bytes">the byte array to hash</param>
        /// <returns>The hash of <c>bytes</c></returns>
        public static string EncodeMD5(byte[] bytes)
        {
            // calculate hash
            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
            byte[] result = provider.ComputeHash(bytes);
            // Gives 32 lowercase hex digits, the 16 hash bytes with no separators.
            return BitConverter.ToString(result).Replace("-", "").ToLower();            
        }
    }
}
