/*
 * Holds a watermark type, "image" unless the XML sets it, plus a list of arguments, and reads both
 * from an XML file with XmlSerializer; properties missing from the XML keep these defaults.
 */
using System;
using System.IO;

namespace WatermarkDesktop.Utils
{
    [Serializable]
    public class TXmlFile
    {
        public string Type { get; set; } = "image";

        public string[] Arguments { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Deserialize xml
        /// </summary>
        public static TXmlFile XmlDeserialize(string path)
        {
            var xmlS = new System.Xml.Serialization.XmlSerializer(typeof(TXmlFile));

            // The reader is disposed once deserialization returns or throws.
            using (var sr = new StreamReader(path))
            {
                return (TXmlFile)xmlS.Deserialize(sr);
            }
        }
    }
}
