// Stand-in for the ISO 8583 library's message factory (Solab.Iso8583.MessageFactory): makes new
// messages from the templates and parses messages with the parse guides of a format file
// (see Parsing/ConfigParser.cs).
using System;
using System.Collections.Generic;
using System.Text;

namespace Solab.Iso8583
{
    /// <summary>Templates and parse guides by message type, read from one format file.</summary>
    public class MessageFactory
    {
        private Dictionary<int, IsoMessage> dicTemplates = new Dictionary<int, IsoMessage>();
        private Dictionary<int, Dictionary<int, IsoField>> dicParseGuides = new Dictionary<int, Dictionary<int, IsoField>>();

        /// <summary>A new message of the type (e.g. 0x1200), holding the template's fields.</summary>
        public IsoMessage NewMessage(int type)
        {
            IsoMessage imNew = new IsoMessage(type);
            IsoMessage imTemplate;
            if (dicTemplates.TryGetValue(type, out imTemplate))
            {
                foreach (KeyValuePair<int, IsoField> kvField in imTemplate.Fields)
                {
                    imNew.SetValue(kvField.Key, kvField.Value.Value, kvField.Value.Type, kvField.Value.Length);
                }
            }
            return imNew;
        }

        /// <summary>
        /// Parses the message that starts isoHeaderLength bytes into buf (no length header),
        /// with the parse guide of its type. Bytes after the message are ignored. Throws when
        /// the type has no guide or the bitmap names a field the guide lacks.
        /// </summary>
        public IsoMessage ParseMessage(byte[] buf, int isoHeaderLength)
        {
            int iPos = isoHeaderLength;
            int iType = Convert.ToInt32(Encoding.ASCII.GetString(buf, iPos, 4), 16);
            Dictionary<int, IsoField> dicGuide;
            if (!dicParseGuides.TryGetValue(iType, out dicGuide))
            {
                throw new FormatException("No parse guide for message type " + iType.ToString("X4"));
            }
            iPos += 4;
            int iBitmapLen = (buf[iPos] & 0x80) != 0 ? 16 : 8;
            int iBitmapPos = iPos;
            iPos += iBitmapLen;

            IsoMessage imParsed = new IsoMessage(iType);
            for (int iField = 2; iField <= iBitmapLen * 8; iField++)
            {
                if ((buf[iBitmapPos + (iField - 1) / 8] & (0x80 >> ((iField - 1) % 8))) == 0)
                {
                    continue;
                }
                IsoField ifGuide;
                if (!dicGuide.TryGetValue(iField, out ifGuide))
                {
                    throw new FormatException("No parse guide for field " + iField + " of message type " + iType.ToString("X4"));
                }
                imParsed.Fields[iField] = ifGuide.Decode(buf, ref iPos, iField);
            }
            return imParsed;
        }

        internal void AddTemplateField(int iType, int iField, IsoType t, int iLength, string strValue)
        {
            if (!dicTemplates.ContainsKey(iType))
            {
                dicTemplates[iType] = new IsoMessage(iType);
            }
            dicTemplates[iType].SetValue(iField, strValue, t, iLength);
        }

        internal void AddParseField(int iType, int iField, IsoType t, int iLength)
        {
            if (!dicParseGuides.ContainsKey(iType))
            {
                dicParseGuides[iType] = new Dictionary<int, IsoField>();
            }
            dicParseGuides[iType][iField] = new IsoField(t, iLength, "");
        }
    }
}
