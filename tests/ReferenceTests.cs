/*
 * Creates, reads and removes references between CFDI documents of one company. Reference lists are
 * read from the owning side with GetDocumentRefs and from the referred side with
 * GetAssociatedDocuments. They are written by guid, by term (guid or UUID) and as a background
 * task polled through GetProcessStatus. Store indexes each CFDI with a chosen UUID, so term
 * lookups can resolve it back to its document guid. Rels sorts guids so that comparisons do not
 * depend on row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DSLCommon;
using StorageBaseEntities;
using Xunit;

namespace Tests
{
    // References between documents, on the company of session 5555... in src/sessions.json.
    public class ReferenceTests
    {
        const string Session = "55555555-5555-5555-5555-555555555555";
        const string Guid = "aaaaaaaa-0000-0000-0000-000000000005";

        static string Store(SQLStorage.Storage storage, string uuid)
        {
            string guid = System.Guid.NewGuid().ToString();
            storage.IndexFile(Guid, guid + ".xml", Samples.Metadata("CFDI", guid,
                Samples.Cfdi("AAA010101AAA", "XAXX010101000", new DateTime(2024, 1, 5), 100m, uuid)));
            return guid;
        }

        static MetadataDocumentRef Ref(string guid, MetadataDocumentRefApplicationType app, string comment = "c")
            => new MetadataDocumentRef { Guid = guid, ApplicationType = app, Comment = comment };

        static MetadataDocumentRefs Refs(string guid, string reference, MetadataDocumentRefApplicationType app)
            => new MetadataDocumentRefs { Guid = guid, Reference = Ref(reference, app) };

        /// <summary>
        /// Returns the sorted guids that doc's own references point at.
        /// </summary>
        static string[] Rels(SQLStorage.Storage s, string doc) => s.GetDocumentRefs(Session, doc).Select(r => r.Guid).OrderBy(g => g).ToArray();

        [Fact]
        public void LinkReadFromEachSideAndRemove()
        {
            var storage = Company.Fresh(Guid);
            string a = Store(storage, System.Guid.NewGuid().ToString().ToUpper()), b = Store(storage, System.Guid.NewGuid().ToString().ToUpper()),
                d = Store(storage, System.Guid.NewGuid().ToString().ToUpper());

            storage.SetReference(Session, a, Ref(b, MetadataDocumentRefApplicationType.Contabilidad, "c1"));
            storage.SetReferenceWOSession(Guid, d, Ref(b, MetadataDocumentRefApplicationType.Bancos));
            // The trailing 1 makes the later check on d expect DocumentType ValidationResult for
            // this reference.
            storage.SetReferenceWOSession(Guid, a, Ref(d, MetadataDocumentRefApplicationType.Comercial), 1);
            // A reference from a document guid that was never indexed throws ExceptionDSL.
            Assert.ThrowsAny<ExceptionDSL>(() => storage.SetReference(Session, System.Guid.NewGuid().ToString(), Ref(b, MetadataDocumentRefApplicationType.Bancos)));

            // a's own references (Guid_Exp = a) point at b and d
            var refs = storage.GetDocumentRefs(Session, a);
            Assert.Equal(new[] { b, d }.OrderBy(g => g), refs.Select(r => r.Guid).OrderBy(g => g));
            Assert.Contains(refs, r => r.Guid == b && r.ApplicationType == MetadataDocumentRefApplicationType.Contabilidad && r.Comment == "c1");
            Assert.Equal(2, storage.GetDocumentRefsWOSession(Guid, a).Count);
            // References are one-way: b owns none even though two documents point at it.
            Assert.Empty(storage.GetDocumentRefs(Session, b));
            var view = storage.GetDocumentRefsView(Session, a);
            Assert.Equal(2, view.TotalRows);
            // The view reports the row count and the rows as JSON, with each target under
            // GuidReference.
            Assert.Contains("\"GuidReference\":\"" + b + "\"", view.PVResultsJSON);

            // from b's side: the documents that refer to b
            Assert.Equal(new[] { a, d }.OrderBy(g => g), storage.GetAssociatedDocuments(Session, b).Select(r => r.GuidDocument).OrderBy(g => g));
            Assert.Equal(2, storage.GetAssociatedDocumentsWOSession(Guid, b).Count);
            // The RPC variant on a provider with no company set still finds both referring
            // documents.
            Assert.Equal(2, new SQLStorage.Storage().GetAssociatedDocumentsRPC(Session, b).Count);
            Assert.Equal(2, storage.GetAssociatedDocumentsCount(Session, b));
            Assert.True(storage.IsAssociated(Session, b));
            // a refers to others but nothing refers to a, so it is not associated.
            Assert.False(storage.IsAssociated(Session, a));
            // a forced reference carries the forced type
            Assert.Equal(MetadataType.ValidationResult, storage.GetAssociatedDocuments(Session, d).Single().DocumentType);
            // paging reads a's side: the documents a refers to
            Assert.Equal(new[] { b, d }.OrderBy(g => g), storage.GetAssociatedDocumentsPaging(Session, a, new Paging(0, 10), "", false, SortFieldType.Text)
                .Select(r => r.GuidDocument).OrderBy(g => g));

            // Only the a-to-b link goes; the a-to-d link stays.
            storage.RemoveReference(Session, a, b);
            Assert.Equal(new[] { d }, Rels(storage, a));
            // Removing by guid drops the rows that point at d (a's link), while d's own link to b
            // remains.
            storage.RemoveAllReferenceByGuid(Session, d);
            Assert.Empty(Rels(storage, a));
            Assert.Equal(new[] { b }, Rels(storage, d));
            // The list form likewise drops the rows pointing at b, which here is d's last link.
            storage.RemoveAllReferencesByGuid(Session, new List<string> { b });
            Assert.Empty(Rels(storage, d));

            // only the application's own rows go, from the documents of both metadata databases
            string pdf = System.Guid.NewGuid().ToString();
            storage.IndexFile(Guid, pdf + ".pdf", Samples.Metadata("Binary", pdf, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("pdf"))));
            storage.SetReference(Session, a, Ref(d, MetadataDocumentRefApplicationType.Bancos));
            // a gets two links to d that differ only in application; after the Bancos removal
            // exactly one remains, so Single does not throw.
            storage.SetReference(Session, a, Ref(d, MetadataDocumentRefApplicationType.Contabilidad));
            storage.SetReference(Session, pdf, Ref(b, MetadataDocumentRefApplicationType.Bancos));
            storage.SetReference(Session, d, Ref(b, MetadataDocumentRefApplicationType.Bancos));
            storage.RemoveAllReferencesByApplication(Session, MetadataDocumentRefApplicationType.Bancos);
            Assert.Equal(MetadataDocumentRefApplicationType.Contabilidad, storage.GetDocumentRefs(Session, a).Single(r => r.Guid == d).ApplicationType);
            // Both Bancos links to b, from the binary pdf and from d, are gone, leaving b with no
            // associations.
            Assert.Equal(0, storage.GetAssociatedDocumentsCount(Session, b));
        }

        [Fact]
        public void LinkSeveralDirectlyByTermAndInBackground()
        {
            var storage = Company.Fresh(Guid);
            string ua = System.Guid.NewGuid().ToString().ToUpper(), ub = System.Guid.NewGuid().ToString().ToUpper();
            string a = Store(storage, ua), b = Store(storage, ub), d = Store(storage, System.Guid.NewGuid().ToString().ToUpper());
            var app = MetadataDocumentRefApplicationType.Bancos;

            // the reference's Guid is the document that gets the link; Guid is the related one
            storage.SetReferences(Session, new List<MetadataDocumentRefs> { Refs(a, d, app), Refs(b, d, app) });
            // Each Refs entry makes its reference's guid (d) the owner and its outer guid the
            // linked document, so d ends up pointing at a and b.
            Assert.Equal(new[] { a, b }.OrderBy(g => g), Rels(storage, d));

            // With term "guid" the outer value is taken as a document guid; the per-item result
            // reports success.
            var byGuid = storage.SetReferencesByTermSync(Session, new List<MetadataDocumentRefs> { Refs(a, b, app) }, "guid");
            Assert.True(byGuid.Single().result);
            // With term "uuid", ub resolves to b, which is the guid the answer reports; a becomes
            // the owner of the link.
            var byUuid = storage.SetReferencesByTermSync(Session, new List<MetadataDocumentRefs> { Refs(ub, a, app) }, "uuid");
            Assert.Equal(b, byUuid.Single().guid);
            Assert.Equal(new[] { a }, Rels(storage, b));
            Assert.Equal(new[] { b }, Rels(storage, a));

            // the background task reports "total|done|percent|concept|ASOCIACION|" until it ends
            var many = Enumerable.Range(0, 40).Select(i => Refs(i % 2 == 0 ? ua : ub, a, MetadataDocumentRefApplicationType.Comercial)).ToList();
            string process = storage.SetReferencesByTerm(Session, many, "uuid");
            var seen = new List<string>();
            // Polls at most 300 times 50 ms, about 15 seconds; an empty status means the task has
            // ended.
            for (int i = 0; i < 300; i++)
            {
                string status = storage.GetProcessStatus(process);
                if (status == "") break;
                seen.Add(status);
                Thread.Sleep(50);
            }
            Assert.Equal("", storage.GetProcessStatus(process));
            Assert.NotEmpty(seen);
            // Every status line starts with the company guid, the process id and the total of 40
            // items.
            Assert.All(seen, s => Assert.StartsWith(Guid + ":" + process + "|40|", s));
            Assert.Contains(storage.GetAssociatedDocuments(Session, b), r => r.GuidDocument == a);
            // The forty requests collapse to two Comercial rows on a, one pointing at a itself and
            // one at b.
            Assert.Equal(2, storage.GetDocumentRefs(Session, a).Count(r => r.ApplicationType == MetadataDocumentRefApplicationType.Comercial));
        }
    }
}
