// Stand-in for the ISO 8583 library's format-file reader (Solab.Iso8583.Parsing.ConfigParser).
// It reads the j8583-style XML format: a <j8583-config> (or <n8583-config>) root holding
// <template type="1200"> and <parse type="1210"> elements, each with
// <field num="3" type="NUMERIC" length="6"/> children (a template field's text is its value).
// Types are written as the message type's hex digits ("1200" is 0x1200).
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Solab.Iso8583.Parsing
{
    /// <summary>Builds a MessageFactory from a format file.</summary>
    public static class ConfigParser
    {
        /// <summary>Reads the format file at path into a new MessageFactory.</summary>
        public static MessageFactory CreateFromFile(string path)
        {
            XmlDocument xdConfig = new XmlDocument();
            xdConfig.XmlResolver = null;
            using (FileStream fsConfig = File.OpenRead(path))
            {
                xdConfig.Load(fsConfig);
            }
            string strRoot = xdConfig.DocumentElement.Name;
            if (strRoot != "j8583-config" && strRoot != "n8583-config")
            {
                throw new FormatException(path + ": the root element must be j8583-config or n8583-config, not " + strRoot);
            }

            MessageFactory mfNew = new MessageFactory();
            foreach (XmlElement xeMessage in xdConfig.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                int iType = Convert.ToInt32(xeMessage.GetAttribute("type"), 16);
                foreach (XmlElement xeField in xeMessage.GetElementsByTagName("field"))
                {
                    int iField = Convert.ToInt32(xeField.GetAttribute("num"));
                    IsoType t = (IsoType)Enum.Parse(typeof(IsoType), xeField.GetAttribute("type"));
                    int iLength = xeField.HasAttribute("length") ? Convert.ToInt32(xeField.GetAttribute("length")) : 0;
                    if (xeMessage.Name == "template")
                    {
                        mfNew.AddTemplateField(iType, iField, t, iLength, xeField.InnerText);
                    }
                    else if (xeMessage.Name == "parse")
                    {
                        mfNew.AddParseField(iType, iField, t, iLength);
                    }
                }
            }
            return mfNew;
        }
    }
}
