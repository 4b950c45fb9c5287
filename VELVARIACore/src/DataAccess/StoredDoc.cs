/*
 * Holds one stored document: its ID, class, type and subtype, its order number, and the document
 * XML kept as raw bytes.
 */
using System;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.DataAccess
{
    public class StoredDoc
    {
        public Guid UID { get; set; }
        public LANLARELDocumentClass DocClass { get; set; }
        public LANLARELCheckDocumentType CheckDocType { get; set; }
        public LANLARELCheckDocumentSubType CheckDocSubType { get; set; }
        public long ORDERNUM { get; set; }
        public byte[] XML { get; set; }
    }
}
