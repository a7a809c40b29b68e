/*
 * General helpers: Base64 decoding, certificate serial conversion, XML cleanup and classification,
 * SHA-256 hashing and regex attribute extraction. Serializer wraps XmlSerializer and XmlDocument,
 * and also offers GZip decompression. ClassifiedDocument chains removeInvalidCharacters and
 * Serializer.GetXMLElement to pick a MetadataType from the root element. GuidFeatureAttribute
 * reads the Guid from a FeatureAttribute.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using SaciEntities.Security;

namespace DSLCommon
{
    public static class Util
    {
        public static string DecodeValue(string value)
        {
            return DecodeFrom64(value);
        }

        public static string DecodeFrom64(string encodedData)
        {
            // Throws FormatException when the text is not valid Base64; the decoded bytes are read
            // as UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
        }

        public static string getCertNumber(X509Certificate2 certificate)
        {
            // The serial is walked two hex digits at a time, and each pair is read as one
            // character. If every character is a decimal digit they are joined; otherwise the hex
            // is returned as it is. Example: 3132 gives 12, but 3A41 stays 3A41 because 0x3A is
            // not a digit.
            string hex = certificate.SerialNumber;
            var number = new StringBuilder();
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                char digit = (char)Convert.ToByte(hex.Substring(i, 2), 16);
                if (!char.IsDigit(digit))
                {
                    return hex;
                }
                number.Append(digit);
            }
            return number.ToString();
        }

        public static string removeInvalidCharacters(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // Surrogate pairs are checked first, passing the low then the high char as
                // XmlConvert expects, and both halves are kept. A lone surrogate fails IsXmlChar
                // and is dropped, as is the byte-order mark U+FEFF.
                if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    result.Append(text[i]).Append(text[i + 1]);
                    i++;
                }
                else if (XmlConvert.IsXmlChar(text[i]) && text[i] != '\uFEFF')
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        public static string GetHashCodeFromString(string text)
        {
            // Base64 of the SHA-256 of the UTF-8 bytes, always 44 characters long.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        public static MetadataType ClassifiedDocument(string document)
        {
            XmlElement root;
            // Text that fails to parse as XML is classed as Binary.
            try
            {
                root = Serializer.GetXMLElement(removeInvalidCharacters(document));
            }
            catch (XmlException)
            {
                return MetadataType.Binary;
            }
            switch (root.LocalName)
            {
                case "Comprobante":
                    // Only the local name is compared, so prefixes do not matter: a Comprobante
                    // whose namespace ends in /cfd/2 is CFD, and any other Comprobante is CFDI.
                    return root.NamespaceURI.EndsWith("/cfd/2") ? MetadataType.CFD : MetadataType.CFDI;
                case "Retenciones":
                    return MetadataType.Retenciones;
                case "Acuse":
                    return MetadataType.Acuse;
                default:
                    return MetadataType.File;
            }
        }

        public static string getAttributeValueRegex(string text, string element, string attribute)
        {
            // Returns the first match's value, or empty when there is none. The element name must
            // follow < directly, with no prefix, and the value ends at the first quote of either
            // kind. Example: <Emisor Nombre="A" Rfc="B"> with Rfc gives B.
            Match match = Regex.Match(text, "<" + Regex.Escape(element) + "\\b[^>]*?\\b" + Regex.Escape(attribute) + "\\s*=\\s*[\"']([^\"']*)[\"']");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
    }

    public static class Serializer
    {
        public static string SerializeObject(object value)
        {
            // value must not be null, because its runtime type selects the serializer.
            return SerializeObject(value, value.GetType());
        }

        public static string SerializeObject(object value, Type type)
        {
            // XML nodes are returned as their own markup, without going through XmlSerializer.
            if (value is XmlNode)
            {
                return ((XmlNode)value).OuterXml;
            }
            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding the
            // xsi and xsd declarations to the root.
            namespaces.Add(string.Empty, string.Empty);
            var writer = new StringWriter();
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(type).Serialize(xmlWriter, value, namespaces);
            }
            return writer.ToString();
        }

        public static T DeserializeObject<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static XmlElement GetXMLElement(string xml)
        {
            // No resolver is set, so external resources referenced by the document are not loaded.
            // LoadXml throws XmlException on malformed text, and ClassifiedDocument relies on that
            // exception.
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        public static byte[] Decompress(byte[] data)
        {
            // Inflates the whole GZip stream into a new array; data without a GZip header throws
            // InvalidDataException.
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    public static class GuidFeatureAttribute
    {
        public static string Get(object[] attributes)
        {
            // Takes the first FeatureAttribute in the array and returns its Guid, or null when
            // there is none.
            FeatureAttribute feature = attributes.OfType<FeatureAttribute>().FirstOrDefault();
            return feature != null ? feature.Guid : null;
        }
    }
}
