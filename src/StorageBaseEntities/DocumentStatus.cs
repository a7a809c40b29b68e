/*
 * Plain data holders for a document's processing status and error details, and for a document
 * identified by its Guid.
 */
using System;

namespace StorageBaseEntities
{
    public class DocumentStatus
    {
        public Guid DocumentGuid { get; set; }
        /// <summary>
        /// Nullable, so a status that was never set stays distinct from zero.
        /// </summary>
        public int? Status { get; set; }
        public string iError { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class DocumentStatusDS
    {
        public DocumentStatusDS(Guid guidDocto, string guidDSL)
        {
            this.guidDocto = guidDocto;
        }

        public Guid guidDocto { get; set; }
    }
}
