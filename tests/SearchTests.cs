/*
 * Tests searching and exporting over one shared set of documents. SearchFixture recreates a
 * company once for the test class and indexes four CFDI documents and one File document into it,
 * then adds references and an app status. SearchTests queries that data through the DSL, paging,
 * field-value, sum and export methods. Small helpers turn dates into tick ranges and read
 * GuidDocument values out of JSON results, so that assertions compare ordered guid arrays. No test
 * changes the stored documents, so the tests can run in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DSLCommon;
using Newtonsoft.Json.Linq;
using StorageBaseEntities;
using Xunit;

namespace Tests
{
    // Searching and exporting, on the company of session 6666... in src/sessions.json.
    // Stored once per run: A1 (AAA, 2024-01-15, 100), A2 (AAA, 2024-02-15, 250), B1 (BBB, 2024-03-15, 400, Recibido),
    // B2 (BBB, 2024-04-15, 50, egreso "E"), one other document (File, 2024-05-02); A1 references B1 and B2.
    public class SearchFixture
    {
        public const string Session = "66666666-6666-6666-6666-666666666666";
        public const string Guid = "aaaaaaaa-0000-0000-0000-000000000006";
        /// <summary>
        /// These fields hold the guids that StoreCfdi returns, which are new on each run, so tests
        /// must refer to documents through them.
        /// </summary>
        public string A1, A2, B1, B2, Other;

        /// <summary>
        /// Fresh comes first so that documents from an earlier run are gone. References and status
        /// are set only after the documents exist, and those calls take the session rather than the
        /// company guid.
        /// </summary>
        public SearchFixture()
        {
            var s = Company.Fresh(Guid);
            A1 = Samples.StoreCfdi(s, Guid, "AAA010101AAA", new DateTime(2024, 1, 15), 100m);
            A2 = Samples.StoreCfdi(s, Guid, "AAA010101AAA", new DateTime(2024, 2, 15), 250m);
            B1 = Samples.StoreCfdi(s, Guid, "BBB020202BBB", new DateTime(2024, 3, 15), 400m);
            B2 = Samples.StoreCfdi(s, Guid, "BBB020202BBB", new DateTime(2024, 4, 15), 50m, "E");
            Other = System.Guid.NewGuid().ToString();
            // This document has its own TimeStamp and no CFDI fields, so it is reachable only
            // through type and timeStamp terms.
            string xml = "<Metadata Type=\"File\"><GuidDocument>" + Other + "</GuidDocument><TimeStamp>2024-05-02T00:00:00</TimeStamp>"
                + "<Document><Poliza Numero=\"7\"/></Document></Metadata>";
            s.IndexFile(Guid, Other + ".xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)));
            // Only A1 gets references, so DocumentReferences:A1 finds B1 and B2, and
            // DocumentReferences:A2 finds nothing.
            s.SetReference(Session, A1, new MetadataDocumentRef { Guid = B1, Comment = "b1" });
            s.SetReference(Session, A1, new MetadataDocumentRef { Guid = B2, Comment = "b2" });
            s.SetMetadataApp(Session, B1, MetadataAppType.Status, "Recibido");
        }
    }

    public class SearchTests : IClassFixture<SearchFixture>
    {
        const string Session = SearchFixture.Session, Guid = SearchFixture.Guid;
        readonly SearchFixture d;
        readonly SQLStorage.Storage storage = new SQLStorage.Storage();

        public SearchTests(SearchFixture fixture) { d = fixture; }

        /// <summary>
        /// Dates are matched as ticks. For example, 2024-05-01 to 2024-05-03 at midnight brackets
        /// the File document's 2024-05-02 timestamp.
        /// </summary>
        static string Range(DateTime from, DateTime to) => "[" + from.Ticks + " TO " + to.Ticks + "]";

        /// <summary>
        /// Reads GuidDocument from each object in the header's JSON array and keeps the result
        /// order.
        /// </summary>
        static string[] Guids(PVResultHeader header) => JArray.Parse(header.PVResultsJSON).Select(h => (string)h["GuidDocument"]).ToArray();

        /// <summary>
        /// Each row is a JSON array of Name/Value pairs, and the first pair with the requested name
        /// supplies the value. First throws if a row has no such pair.
        /// </summary>
        static string[] Guids(QueryViewerRows rows, string name = "GuidDocument")
            => rows.rows.Select(r => (string)JArray.Parse(r).First(t => (string)t["Name"] == name)["Value"]).ToArray();

        /// <summary>
        /// By default this returns rows 0 to 10, sorted by fecha with sortAsc true, in the header
        /// view.
        /// </summary>
        string[] Dsl(string keyword, int from = 0, int to = 10, string sort = "fecha", bool sortAsc = true, ViewType view = ViewType.HeaderAlmacenados)
            => Guids(storage.SearchDocumentDSL(Session, keyword, from, to, sort, sortAsc, IndexSortDataType.Guid, view));

        [Fact]
        public void SearchDocumentDslSelectsEachKindOfKeywordInOrderOnePageAtATime()
        {
            // With these defaults the later date comes first: A2 (February) before A1 (January).
            // The same order appears for B1 and A2, and for B2 and B1, below.
            Assert.Equal(new[] { d.A2, d.A1 }, Dsl("\"rfcemisor:AAA*\""));
            Assert.Equal(new[] { d.B1, d.A2 }, Dsl("\"fecha:" + Range(new DateTime(2024, 2, 1), new DateTime(2024, 3, 31)) + "\""));
            Assert.Equal(new[] { d.B2 }, Dsl("\"TipoComprobante:E\""));
            Assert.Equal(new[] { d.B1 }, Dsl("\"appStatus:Recib*\""));
            // All terms must hold together. The date range spans the whole year, so B1 still
            // matches.
            Assert.Equal(new[] { d.B1 }, Dsl("\"appStatus:Recibido\" \"ClaveDescripcion:NOT [0 TO z{]*\" \"formadepagop:NOT [0 TO z{]*\" \"fecha:"
                + Range(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)) + "\""));
            Assert.Equal(new[] { d.B2, d.B1 }, Dsl("\"DocumentReferences:" + d.A1 + "\""));
            Assert.Empty(Dsl("\"DocumentReferences:" + d.A2 + "\""));
            // Selecting the File document needs the PolizaTxt view and a timeStamp sort.
            Assert.Equal(new[] { d.Other }, Dsl("type:Other \"timeStamp:" + Range(new DateTime(2024, 5, 1), new DateTime(2024, 5, 3)) + "\"",
                sort: "timeStamp", view: ViewType.PolizaTxt));
            // special terms alone: the parser's raw "column:value" remainder is left out; an unknown field alone selects nothing
            Assert.Equal(new[] { d.Other }, Dsl("type:Other", sort: "timeStamp", view: ViewType.PolizaTxt));
            Assert.Equal(new[] { d.B1 }, Dsl("\"appStatus:Recibido\" \"ClaveDescripcion:NOT [0 TO z{]*\" \"formadepagop:NOT [0 TO z{]*\""));
            Assert.Empty(Dsl("foo:bar"));
            Assert.Empty(Dsl("foo"));

            // ordered by total, two per page, with the total count; the other way round on request
            var page = storage.SearchDocumentDSL(Session, "\"type:CFDI*\"", 2, 4, "total", true, IndexSortDataType.Guid, ViewType.HeaderAlmacenados);
            Assert.Equal(4, page.TotalRows);
            Assert.Equal(new[] { d.A1, d.B2 }, Guids(page));
            // With sortAsc false the order turns to 50 then 100.
            Assert.Equal(new[] { d.B2, d.A1 }, Dsl("\"type:CFDI*\"", 0, 2, "total", false));
            // The range 0 to 1 yields one row, B2 (April), while TotalRows reports both BBB
            // documents.
            var doc = storage.SearchDocumentDSLDocument(Session, "\"rfcemisor:BBB*\"", 0, 1, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados);
            Assert.Equal(2, doc.TotalRows);
            Assert.Equal(new[] { d.B2 }, Guids(doc));
            // A null sort is accepted here, and Total comes back as the stored string "400.00".
            Assert.Equal("400.00", (string)JArray.Parse(storage.SearchDocumentDSL(Session, "\"guid:" + d.B1 + "*\"", 0, 1, null, false,
                IndexSortDataType.Guid, ViewType.HeaderAlmacenados).PVResultsJSON)[0]["Total"]);

            // A search that matches nothing gives a zero count and an empty JSON array.
            var none = storage.SearchDocumentDSL(Session, "\"rfcemisor:ZZZ*\"", 0, 10, "fecha", true, IndexSortDataType.Guid, ViewType.HeaderAlmacenados);
            Assert.Equal(0, none.TotalRows);
            Assert.Empty(Guids(none));
        }

        [Fact]
        public void RowsFieldValuesAndSumsOfASearch()
        {
            // SearchDocument takes the company guid rather than the session. Its order isn't
            // asserted, so the OrderBy puts A2 last before comparing.
            Assert.Equal(new[] { d.A1, d.A2 }, Guids(storage.SearchDocument(Guid, "\"rfcemisor:AAA*\"")).OrderBy(g => g == d.A2));
            Assert.Equal(2, Guids(storage.SearchDocumentMultiReturn(Guid, "\"rfcemisor:BBB*\"", "fecha", false)).Length);
            // Paging(0, 1) returns one row while totalHits counts both matches. Sorting by total
            // puts B1 (400) ahead of B2 (50).
            var multiple = storage.SearchDocumentMultipleValues(Guid, "\"rfcemisor:BBB*\"", "total", true, new Paging(0, 1), SortFieldType.Text, true);
            Assert.Equal(2, multiple.totalHits);
            Assert.Equal(new[] { d.B1 }, Guids(multiple));
            // a fresh provider (as the host first calls it) pages the company that it is asked for
            var paged = new SQLStorage.Storage().SearchDocumentPaging(Guid, "\"rfcemisor:AAA*\"", null, false, new Paging(1, 2), IndexSortDataType.Guid);
            Assert.Equal(2, paged.totalHits);
            Assert.Single(paged.rows);

            // The UUID is read back through a search because StoreCfdi generated it at random.
            string uuid = (string)JArray.Parse(storage.SearchDocumentDSL(Session, "\"guid:" + d.A2 + "*\"", 0, 1, null, false,
                IndexSortDataType.Guid, ViewType.HeaderAlmacenados).PVResultsJSON)[0]["UUID"];
            // Each pattern yields an array that starts with its match count, followed by the
            // requested fields in order. "FFFFFFFF*" matches no stored UUID, so its array holds
            // only "0".
            var values = storage.GetDocumentFieldValues(Session, "uuid", new List<string> { uuid + "*", "FFFFFFFF*" },
                new List<string> { "rfcemisor", "total", "serie" });
            Assert.Equal(new[] { "1", "AAA010101AAA", "250.00", "A" }, values[0]);
            Assert.Equal(new[] { "0" }, values[1]);

            // Rows 0 to 10 give the distinct values, in no asserted order, hence the sort.
            Assert.Equal(new[] { "AAA010101AAA", "BBB020202BBB" }, storage.GetDocFieldsInPeriod(Session, "RFCEmisor", "\"type:CFDI*\"", 0, 10).OrderBy(v => v));
            // With -1 and -1 the result is a single string, "4": the four CFDI documents found,
            // not the two distinct values.
            Assert.Equal(new[] { "4" }, storage.GetDocFieldsInPeriod(Session, "RFCEmisor", "\"type:CFDI*\"", -1, -1));
            Assert.Empty(storage.GetDocFieldsInPeriod(Session, "RFCEmisor", "\"rfcemisor:ZZZ*\"", 0, 10));
            // a field is given when all the documents found agree on it, "" otherwise or when none is found
            var unique = storage.GetDocFieldsUniqueInPeriod(Session, new[] { "RFCEmisor", "Total", "usuarioresponsable" }, "\"rfcemisor:AAA*\"");
            // The requested "usuarioresponsable" comes back under the name UserResponsibleApp.
            Assert.Equal(new[] { "RFCEmisor=AAA010101AAA", "Total=", "UserResponsibleApp=" }, unique.Select(f => f.FieldName + "=" + f.FieldValue));
            Assert.Equal("", storage.GetDocFieldsUniqueInPeriod(Session, new[] { "RFCEmisor" }, "\"rfcemisor:ZZZ*\"")[0].FieldValue);

            // egresos ("E") are subtracted
            Assert.Equal(700m, storage.GetSumTotalField(Session, "\"type:CFDI*\"", 0, 100, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados));
            // 400 − 50 = 350.
            Assert.Equal(350m, storage.SearchTotalFieldGetSum(Guid, "\"rfcemisor:BBB*\"", null, false, new Paging(0, 100), SortFieldType.Text, true));
            Assert.Equal(0m, storage.GetSumTotalField(Session, "\"rfcemisor:ZZZ*\"", 0, 100, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados));
        }

        [Fact]
        public void MultipleValuesAttachesTheReferenceOfTheDocumentFound()
        {
            // The guid term narrows the reference search to B1 alone.
            var rows = storage.SearchDocumentMultipleValues(Guid, "\"guid:" + d.B1 + "*\" \"DocumentReferences:" + d.A1 + "\"", null, false,
                new Paging(0, 5), SortFieldType.Text, true);
            Assert.Equal(new[] { d.B1 }, Guids(rows));
            // The DocumentReferences value is a JSON object that carries the Comment given to
            // SetReference, here "b1".
            Assert.Equal("b1", (string)JObject.Parse(Guids(rows, "DocumentReferences")[0])["Comment"]);
        }

        [Fact]
        public void ExportWritesAnXlsxOfTheDocumentsFoundAndDeliversTheirXml()
        {
            // The Excel export returns the path of the workbook it wrote.
            string xlsx = storage.ExportDocumentDSL(Session, "\"rfcemisor:AAA*\"", 0, 10, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados, DocumentType.Excel);
            Assert.EndsWith(".xlsx", xlsx);
            using (var book = SpreadsheetDocument.Open(xlsx, false))
            {
                var rows = book.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().Select(r => r.InnerText).ToList();
                // The sheet has one header row plus one row for each of the two AAA documents.
                Assert.Equal(3, rows.Count);
                Assert.Contains("GuidDocument", rows[0]);
                Assert.Contains(rows, r => r.Contains(d.A1) && r.Contains("100.00"));
                Assert.Contains(rows, r => r.Contains(d.A2) && r.Contains("250.00"));
            }

            // The XML export returns a zip with one guid.xml entry for each document found.
            string zip = storage.ExportDocumentDSL(Session, "\"rfcemisor:BBB*\"", 0, 10, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados, DocumentType.XML);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { d.B1 + ".xml", d.B2 + ".xml" }.OrderBy(n => n), archive.Entries.Select(e => e.Name).OrderBy(n => n));
                using (var reader = new StreamReader(archive.GetEntry(d.B1 + ".xml").Open()))
                    Assert.Contains("BBB020202BBB", reader.ReadToEnd());
            }

            // A search that matches nothing still writes a workbook, holding only the header row.
            string empty = storage.ExportDocumentDSL(Session, "\"rfcemisor:ZZZ*\"", 0, 10, "fecha", true, SortFieldType.Text, ViewType.HeaderAlmacenados, DocumentType.Excel);
            using (var book = SpreadsheetDocument.Open(empty, false))
                Assert.Single(book.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>());
        }
    }
}
