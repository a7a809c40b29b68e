/*
 * Maps a document type string to the kind of content database that holds it.
 */
using System.Text.RegularExpressions;

namespace DSLCommon.SQLStorage
{
    public static class SqlConnector
    {
        public static string getBDDocumentType(string documentType)
        {
            // Only the leading run of letters counts: cfdi33 gives CFDI and so DOCUMENT, acuse
            // gives OTHER, and 1cfdi matches nothing and returns an empty string.
            string type = Regex.Match(documentType ?? string.Empty, "[a-zA-Z]*").Value.ToUpper();
            if (type.Length == 0)
            {
                return string.Empty;
            }
            return type == "CFD" || type == "CFDI" ? "DOCUMENT" : "OTHER";
        }
    }
}
