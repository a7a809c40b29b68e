/*
 * Search keys passed to ContentManager.getContentDocs, and the per-row results it returns.
 */
using System.IO;

namespace ContentManager.Entities
{
    public class DocumentSearch
    {
        public string guidDocument { get; set; }
        public DBDocumentType dbDocumentType { get; set; }
    }

    public class ContentDocument
    {
        public string guidDocument { get; set; }
        public string filename { get; set; }
        /// <summary>
        /// When built by getContentDocs, this is a MemoryStream over the stored bytes.
        /// </summary>
        public Stream content { get; set; }
    }
}
