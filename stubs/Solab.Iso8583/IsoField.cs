// Stand-in for the ISO 8583 library's field value (one field of a message: type, length,
// value) and its ASCII encoding and decoding.
using System;
using System.Text;

namespace Solab.Iso8583
{
    internal class IsoField
    {
        internal IsoType Type;
        internal int Length;
        internal string Value;

        internal IsoField(IsoType t, int iLength, string strValue)
        {
            Type = t;
            Length = iLength;
            Value = strValue ?? "";
            // Fixed-length values are padded but never cut; variable ones must fit their
            // length digits.
            int iMax = t == IsoType.LLVAR ? 99 : t == IsoType.LLLVAR ? 999 : iLength;
            if (Value.Length > iMax)
            {
                throw new ArgumentException("Value '" + Value + "' is longer than " + iMax + " for type " + t);
            }
        }

        /// <summary>The field as it goes on the wire.</summary>
        internal string Encode()
        {
            switch (Type)
            {
                case IsoType.NUMERIC: return Value.PadLeft(Length, '0');
                case IsoType.ALPHA: return Value.PadRight(Length, ' ');
                case IsoType.LLVAR: return Value.Length.ToString("D2") + Value;
                default: return Value.Length.ToString("D3") + Value;
            }
        }

        /// <summary>
        /// Reads a field of this field's type at iPos and moves iPos past it. ALPHA loses its
        /// right padding; NUMERIC is kept as sent (a code such as "000" stays "000").
        /// </summary>
        internal IsoField Decode(byte[] bBuf, ref int iPos, int iField)
        {
            int iLen = Length;
            if (Type == IsoType.LLVAR || Type == IsoType.LLLVAR)
            {
                int iDigits = Type == IsoType.LLVAR ? 2 : 3;
                iLen = Convert.ToInt32(Read(bBuf, ref iPos, iDigits, iField));
            }
            string strValue = Read(bBuf, ref iPos, iLen, iField);
            return new IsoField(Type, Length, Type == IsoType.ALPHA ? strValue.TrimEnd(' ') : strValue);
        }

        private static string Read(byte[] bBuf, ref int iPos, int iLen, int iField)
        {
            if (iPos + iLen > bBuf.Length)
            {
                throw new FormatException("The message ends inside field " + iField);
            }
            string strRet = Encoding.ASCII.GetString(bBuf, iPos, iLen);
            iPos += iLen;
            return strRet;
        }
    }
}
