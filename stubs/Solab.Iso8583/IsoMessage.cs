// Stand-in for the ISO 8583 library's message (Solab.Iso8583.IsoMessage), in the changed form
// BOBTCPService calls (Write takes a fourth argument, the log switch). Packing: the type as 4
// ASCII hex digits ("1200"), the bitmap in binary (8 bytes, 16 when a field above 64 is set,
// with bit 1 marking the second bitmap), then the fields in order as ASCII.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Solab.Iso8583
{
    /// <summary>One ISO 8583 message: its type and the fields set on it.</summary>
    public class IsoMessage
    {
        internal int Type;
        internal SortedDictionary<int, IsoField> Fields = new SortedDictionary<int, IsoField>();

        internal IsoMessage(int iType)
        {
            Type = iType;
        }

        /// <summary>
        /// Sets a field (2 to 128). length is the fixed width of NUMERIC and ALPHA fields; LLVAR
        /// and LLLVAR values carry their own length.
        /// </summary>
        public void SetValue(int field, object value, IsoType t, int length)
        {
            if (field < 2 || field > 128)
            {
                throw new ArgumentOutOfRangeException("field", "ISO 8583 fields run from 2 to 128");
            }
            Fields[field] = new IsoField(t, length, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>The field's value as a string, or null when the field is not set.</summary>
        public object GetObjectValue(int field)
        {
            IsoField ifValue;
            return Fields.TryGetValue(field, out ifValue) ? ifValue.Value : null;
        }

        /// <summary>Whether the field is set.</summary>
        public bool HasField(int field)
        {
            return Fields.ContainsKey(field);
        }

        /// <summary>
        /// Writes the message to s in one write: first its length in lengthBytes big-endian
        /// bytes (0 writes none), then the message; countEtx adds an ETX byte (0x03) at the end,
        /// counted in the length. logEnabled "Y" also writes the packed message to the console.
        /// </summary>
        public void Write(Stream s, int lengthBytes, bool countEtx, string logEnabled)
        {
            byte[] bMsg = Pack();
            int iLen = bMsg.Length + (countEtx ? 1 : 0);
            if (lengthBytes < 0 || lengthBytes > 4 || (lengthBytes > 0 && lengthBytes < 4 && iLen >> (8 * lengthBytes) != 0))
            {
                throw new ArgumentException("A message of " + iLen + " bytes does not fit a " + lengthBytes + "-byte length header");
            }
            byte[] bOut = new byte[lengthBytes + iLen];
            for (int i = 0; i < lengthBytes; i++)
            {
                bOut[i] = (byte)(iLen >> (8 * (lengthBytes - 1 - i)));
            }
            Buffer.BlockCopy(bMsg, 0, bOut, lengthBytes, bMsg.Length);
            if (countEtx)
            {
                bOut[bOut.Length - 1] = 0x03;
            }
            s.Write(bOut, 0, bOut.Length);
            s.Flush();
            if (logEnabled == "Y")
            {
                Console.WriteLine("ISO 8583 message written (" + iLen + " bytes): " + Describe(bMsg));
            }
        }

        /// <summary>The message without length header: type, bitmap(s), fields.</summary>
        internal byte[] Pack()
        {
            bool bSecondary = Fields.Keys.Any(k => k > 64);
            byte[] bBitmap = new byte[bSecondary ? 16 : 8];
            if (bSecondary)
            {
                bBitmap[0] |= 0x80;
            }
            StringBuilder sbFields = new StringBuilder();
            foreach (KeyValuePair<int, IsoField> kvField in Fields)
            {
                bBitmap[(kvField.Key - 1) / 8] |= (byte)(0x80 >> ((kvField.Key - 1) % 8));
                sbFields.Append(kvField.Value.Encode());
            }
            byte[] bType = Encoding.ASCII.GetBytes(Type.ToString("X4"));
            byte[] bFields = Encoding.ASCII.GetBytes(sbFields.ToString());
            return bType.Concat(bBitmap).Concat(bFields).ToArray();
        }

        /// <summary>A packed message as text, with the bitmap shown in hex.</summary>
        internal static string Describe(byte[] bMsg)
        {
            int iBitmapLen = (bMsg[4] & 0x80) != 0 ? 16 : 8;
            return Encoding.ASCII.GetString(bMsg, 0, 4) + " [" + BitConverter.ToString(bMsg, 4, iBitmapLen).Replace("-", "") + "] "
                + Encoding.ASCII.GetString(bMsg, 4 + iBitmapLen, bMsg.Length - 4 - iBitmapLen);
        }
    }
}
