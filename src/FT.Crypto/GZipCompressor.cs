using System.IO;
using System.IO.Compression;

namespace FT.Crypto
{
    /// <summary>Compresses and uncompresses byte arrays (GZip).</summary>
    public class GZipCompressor
    {
        /// <summary>Compression mode; FULL is the only one.</summary>
        public enum CompressMode
        {
            /// <summary>The whole array is compressed.</summary>
            FULL
        }

        /// <summary>A compressor in the given mode.</summary>
        public GZipCompressor(CompressMode enMode)
        {
        }

        /// <summary>GZip-compresses the data.</summary>
        public byte[] Compress(byte[] baData)
        {
            using (MemoryStream msOut = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(msOut, CompressionMode.Compress))
                {
                    gzip.Write(baData, 0, baData.Length);
                }
                return msOut.ToArray();
            }
        }

        /// <summary>Uncompresses GZip data. bFlag is not used (callers pass true).</summary>
        public byte[] UnCompress(byte[] baData, bool bFlag)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(baData), CompressionMode.Decompress))
            using (MemoryStream msOut = new MemoryStream())
            {
                gzip.CopyTo(msOut);
                return msOut.ToArray();
            }
        }
    }
}
