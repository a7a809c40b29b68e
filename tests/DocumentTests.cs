/*
 * Stores company documents by several routes and checks what comes back. Routes covered are an
 * indexed file, an update, a metadata file in the configured folder, a queued folder scan and a
 * gzip-compressed upload. Contents are then read as XML text, type and metadata, validated for
 * deletion, and deleted. Expected XML is built by Stored, which mirrors how a stored document is
 * normalised. Found queries the search index, so it also shows whether a deletion reached the
 * index. Error cases go through Host.Program.Call, which answers JSON error text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Text;
using DSLCommon;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    // Storing, reading and deleting documents, on the company of session 3333... in src/sessions.json.
    public class DocumentTests
    {
        const string Session = "33333333-3333-3333-3333-333333333333";
        const string Guid = "aaaaaaaa-0000-0000-0000-000000000003";
        static readonly DateTime Fecha = new DateTime(2024, 1, 15, 10, 0, 0);

        static string NewGuid() => System.Guid.NewGuid().ToString();
        static string Cfdi(string rfc, decimal total) => Samples.Cfdi(rfc, "XAXX010101000", Fecha, total, NewGuid().ToUpper());
        static string Xml(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        /// <summary>
        /// Expected read-back form: the document wrapped in a Document element, reserialised
        /// through Serializer, and prefixed with a UTF-8 XML declaration. Comparing against this is
        /// what lets the facts check exact equality.
        /// </summary>
        static string Stored(string document) => "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Serializer.GetXMLElement("<Document>" + document + "</Document>").InnerXml;
        /// <summary>
        /// The guid term is quoted and searched in the company; exactly one row counts as found, so
        /// zero or duplicates both give false.
        /// </summary>
        static bool Found(SQLStorage.Storage s, string guid) => s.SearchDocument(Guid, "\"guid:" + guid + "\"").rows.Count == 1;

        /// <summary>
        /// Indexes the text as a Binary document under a .pdf name, with the payload base64
        /// encoded; GetXMLString later returns the decoded text.
        /// </summary>
        static string StoreBinary(SQLStorage.Storage storage, string text)
        {
            string guid = NewGuid();
            storage.IndexFile(Guid, guid + ".pdf", Samples.Metadata("Binary", guid, Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
            return guid;
        }

        [Fact]
        public void StoreUpdateAndIndexFromFolders()
        {
            var storage = Company.Fresh(Guid);
            string a = NewGuid(), cfdiA = Cfdi("AAA010101AAA", 100m);
            storage.IndexFile(Guid, a + ".xml", Samples.Metadata("CFDI", a, cfdiA));
            Assert.Equal(Stored(cfdiA), storage.GetXMLString(Guid, a));

            string cfdiA2 = Cfdi("AAA010101AAA", 250m);
            // The "guid:" term selects the document to replace; afterwards the read-back shows the
            // new total instead of the first one.
            Assert.True(storage.UpdateFile(Guid, "guid:" + a, a + ".xml", Samples.Metadata("CFDI", a, cfdiA2)));
            Assert.Equal(Stored(cfdiA2), storage.GetXMLString(Guid, a));

            // IndexDocument reads the metadata file under indexLocationPath and stores its metadata.
            string b = NewGuid(), dir = ConfigurationManager.AppSettings["indexLocationPath"];
            Directory.CreateDirectory(dir);
            // Samples.Metadata returns base64, so it is decoded before being written as a plain
            // XML file.
            File.WriteAllText(Path.Combine(dir, b + ".xml"), Xml(Samples.Metadata("CFDI", b, Cfdi("BBB010101BBB", 10m))));
            storage.IndexDocument(Guid, b + ".xml");
            Assert.True(Found(storage, b));

            // IndexDirectory queues the folder; its result runs the worker, which stores metadata and content of every *.XML below, of any case.
            string folder = Path.Combine(Path.GetTempPath(), "docs-" + NewGuid()), c = NewGuid(), d = NewGuid(), cfdiC = Cfdi("CCC010101CCC", 20m);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "c.xml"), Xml(Samples.Metadata("CFDI", c, cfdiC)));
            // The second file sits one folder deeper and is Binary, so the scan must recurse and
            // store non-XML content too.
            File.WriteAllText(Path.Combine(folder, "sub", "d.XML"), Xml(Samples.Metadata("Binary", d, Convert.ToBase64String(Encoding.UTF8.GetBytes("pdf data")))));
            string process = storage.IndexDirectory(Guid, folder);
            Assert.Equal("True", storage.IndexDirectory_out(process));
            // The folder-indexed CFDI is read through the call without a session, and the binary
            // one as its decoded text.
            Assert.Equal(Stored(cfdiC), storage.GetXMLDocumentWOSession(Guid, c));
            Assert.Equal("pdf data", storage.GetXMLString(Guid, d));

            // SetDocuments stores the metadata of each document of a serialized upload file.
            string e = NewGuid(), upload = Path.Combine(folder, "upload.json");
            var gz = new MemoryStream();
            // The GZipStream must be disposed before gz.ToArray(), or the final compressed block
            // would be missing.
            using (var z = new GZipStream(gz, CompressionMode.Compress))
                z.Write(Encoding.UTF8.GetBytes(Xml(Samples.Metadata("CFDI", e, Cfdi("EEE010101EEE", 30m)))));
            // The upload file is a JSON array of guidDocument, fileName and fileCompressed, where
            // Json.NET writes the byte array as base64.
            File.WriteAllText(upload, JsonConvert.SerializeObject(new[] { new { guidDocument = e, fileName = e + ".xml", fileCompressed = gz.ToArray() } }));
            // SetDocuments answers the guids it stored, here just e.
            Assert.Equal(new List<string> { e }, storage.SetDocuments(Session, upload));
            Assert.True(Found(storage, e));
            var bad = new MemoryStream();
            using (var z = new GZipStream(bad, CompressionMode.Compress))
                z.Write(Encoding.UTF8.GetBytes("not xml"));
            File.WriteAllText(upload, JsonConvert.SerializeObject(new[] { new { guidDocument = NewGuid(), fileName = "x.xml", fileCompressed = bad.ToArray() } }));
            // Content that decompresses to text that is not XML makes SetDocuments throw instead
            // of skipping the entry.
            Assert.ThrowsAny<Exception>(() => storage.SetDocuments(Session, upload));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReadDocumentsBackAndDescribeThem()
        {
            var storage = Company.Fresh(Guid);
            string a = NewGuid(), b = NewGuid(), cfdiA = Cfdi("AAA010101AAA", 100m), cfdiB = Cfdi("BBB010101BBB", 200m);
            storage.IndexFile(Guid, a + ".xml", Samples.Metadata("CFDI", a, cfdiA));
            storage.IndexFile(Guid, b + ".xml", Samples.Metadata("CFDI", b, cfdiB));
            string bin = StoreBinary(storage, "binary content");

            Assert.Equal(Stored(cfdiA), storage.GetXMLDocument(Session, a));
            Assert.Equal(Stored(cfdiB), storage.GetXMLDocumentWOSession(Guid, b));
            Assert.Equal("binary content", storage.GetXMLString(Guid, bin));

            Assert.Equal(MetadataType.CFDI, storage.GetDocumentType(Session, a));
            Assert.Equal(MetadataType.Binary, storage.GetDocumentType(Session, bin));
            // GetMetadata returns the metadata whose Document element holds the stored form as
            // base64; the binary document's element holds its raw text in base64.
            Metadata metadata = storage.GetMetadata(Session, b);
            Assert.Equal(b, metadata.GuidDocument);
            Assert.Equal("Document", metadata.Document.Name);
            Assert.Equal(Stored(cfdiB), Xml(metadata.Document.InnerText));
            Assert.Equal("binary content", Xml(storage.GetMetadataWOSession(Guid, bin).Document.InnerText));
        }

        [Fact]
        public void ValidateAndDeleteDocuments()
        {
            var storage = Company.Fresh(Guid);
            string a = Samples.StoreCfdi(storage, Guid, "AAA010101AAA", Fecha, 10m), b = Samples.StoreCfdi(storage, Guid, "BBB010101BBB", Fecha, 20m),
                c = Samples.StoreCfdi(storage, Guid, "CCC010101CCC", Fecha, 30m), bin = StoreBinary(storage, "x");

            // When every listed document may be deleted, the answer repeats the guids in order and
            // ends with an empty string.
            Assert.Equal(new List<string> { a, b, c, "" }, storage.ValidateDeleteDocumentsCFDI(Session, new List<string> { a, b, c }));
            // The three deletions go by a single call, a list call that answers a fixed message,
            // and DeleteFile by guid term.
            storage.DeleteDocumentCFDI(Session, a);
            Assert.Equal("Los documentos han sido eliminados.", storage.DeleteDocumentsCFDI(Session, new List<string> { b, c }));
            Assert.True(storage.DeleteFile(Guid, "guid:" + bin, true));

            // Once deleted, reading a document through the host answers error 12107, and the
            // search no longer finds it.
            foreach (string guid in new[] { a, b, c })
                Assert.StartsWith("{\"error\":\"12107\"", Host.Program.Call(storage, "GetXMLDocument [\"" + Session + "\", \"" + guid + "\"]"));
            Assert.StartsWith("{\"error\":\"12107\"", Host.Program.Call(storage, "GetXMLString [\"" + Guid + "\", \"" + bin + "\"]"));
            Assert.False(Found(storage, a));
        }

        [Fact]
        public void AnAssociatedDocumentMayNotGo()
        {
            var storage = Company.Fresh(Guid);
            string a = Samples.StoreCfdi(storage, Guid, "AAA010101AAA", Fecha, 10m), b = Samples.StoreCfdi(storage, Guid, "BBB010101BBB", Fecha, 20m);
            // a now refers to b under Contabilidad, which blocks b's deletion.
            storage.SetReference(Session, a, new MetadataDocumentRef { Guid = b, ApplicationType = MetadataDocumentRefApplicationType.Contabilidad, Comment = "c" });

            // A blocked deletion answers a single message naming the referring comprobante by
            // serie, folio and UUID, instead of the guid list.
            List<string> answer = storage.ValidateDeleteDocumentsCFDI(Session, new List<string> { b });
            Assert.Single(answer);
            Assert.Contains("Serie: A Folio: 1 UUID:", answer[0]);
            Assert.Contains("desasocie el comprobante", answer[0]);

            // a CFDI whose only association is its acuse may go
            string c = Samples.StoreCfdi(storage, Guid, "CCC010101CCC", Fecha, 30m), acuse = NewGuid();
            storage.IndexFile(Guid, acuse + ".xml", Samples.Metadata("Acuse", acuse, "<Acuse Fecha=\"2024-01-15T10:00:00\"/>"));
            // This reference is set without an ApplicationType.
            storage.SetReference(Session, acuse, new MetadataDocumentRef { Guid = c, Comment = "acuse" });
            Assert.Equal(new List<string> { c, "" }, storage.ValidateDeleteDocumentsCFDI(Session, new List<string> { c }));
        }

        [Fact]
        public void AMalformedGuidAnswersError12101()
        {
            // A document id that is not a guid answers error 12101 before any company lookup
            // matters, so a provider with no company suffices.
            Assert.StartsWith("{\"error\":\"12101\"", Host.Program.Call(new SQLStorage.Storage(), "GetDocumentType [\"" + Session + "\", \"not-a-guid\"]"));
        }
    }
}
