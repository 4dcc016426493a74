/*
 * Encrypting and Decrypting are a matched pair: UTF-8 text is DES-encrypted with one fixed key and
 * IV and returned as Base64, and Decrypting reverses this. Compress and UnCompress pass bytes
 * through a GZipCompressor in FULL mode. No state is shared between calls. Each method catches
 * every exception, returning "" for the text pair and null for the byte pair, so callers must
 * treat those values as failure.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using FT.Crypto;

namespace NetNetServiceExe
{
    class Functions
    {
        public static string Encrypting(string sDatatoEncrypt)
        {          
            try
            {
                // Key and IV must match Decrypting byte for byte, or decryption throws and returns
                // "".
                byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
                byte[] vector = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
                ICryptoTransform encrypter = (new DESCryptoServiceProvider()).CreateEncryptor(key, vector);
                byte[] buffer;
                buffer = Encoding.UTF8.GetBytes(sDatatoEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, encrypter, CryptoStreamMode.Write);
                cs.Write(buffer, 0, buffer.Length);
                // Writes the final padded block; without it the ciphertext would lack its last
                // block and could not be decrypted.
                cs.FlushFinalBlock();
                cs.Close();
                // ToArray still works on the closed MemoryStream; for example, a 5-byte input pads
                // to one 8-byte block, giving 12 Base64 characters.
                return Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                return "";
            }
        }
        public static string Decrypting(string sDatatoDecrypt)
        {
            try
            {
                // Empty input returns "" at once; null fails in FromBase64String and also ends as
                // "", so callers cannot tell empty input from failure.
                if (sDatatoDecrypt != string.Empty)
                {
                    byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
                    byte[] vector = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
                    ICryptoTransform decrypter = (new DESCryptoServiceProvider()).CreateDecryptor(key, vector);
                    MemoryStream ms;
                    byte[] baInput = Convert.FromBase64String(sDatatoDecrypt);
                    ms = new MemoryStream();
                    CryptoStream cs = new CryptoStream(ms, decrypter, CryptoStreamMode.Write);
                    cs.Write(baInput, 0, baInput.Length);
                    // Checks and removes the padding; a wrong key or damaged data throws here and
                    // is turned into "".
                    cs.FlushFinalBlock();
                    cs.Close();
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
                return "";
            }
            catch
            {
                return "";
            }
        }
        public static byte[] Compress(byte[] baData)
        {
            try
            {
                GZipCompressor objCompressor = new GZipCompressor(GZipCompressor.CompressMode.FULL);
                return objCompressor.Compress(baData);
            }
            catch {
                // Null signals any compression failure, so callers must check before use.
                return null ;
            }


        }
        public static byte[] UnCompress(byte[] data)
        {
            try
            {
                GZipCompressor objCompressor = new GZipCompressor(GZipCompressor.CompressMode.FULL);
                return objCompressor.UnCompress(data, true);
            }
            catch {
                // Null signals any decompression failure, so callers must check before use.
                return null;
            }
        }
        
    }
}
