/*
 * Each test runs SQLStorage.Storage for company Guid, reached through Session by the methods that
 * take a session and through Guid by the WOSession and status methods. Covered are application
 * fields, payroll and declaration data, document status and error records, and empty or malformed
 * input. Some cases go through Host.Program.Call so the serialized answers can be checked. Other
 * tests cover a company blocked by a registered BackupIndex process and the responsible-user list.
 * Every test starts with Company.Fresh(Guid) and stores its documents with Store, so counts such
 * as the three responsible users depend on no earlier test's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DSLCommon;
using DSLCommon.semaphore;
using StorageBaseEntities;
using Xunit;

namespace Tests
{
    // Application data, payroll and declaration data, document status (company of session 4444...).
    public class ApplicationDataTests
    {
        const string Session = "44444444-4444-4444-4444-444444444444";
        const string Guid = "aaaaaaaa-0000-0000-0000-000000000004";

        /// <summary>
        /// Stores one sample CFDI under Guid (issuer "AAA010101AAA", 1 May 2024, amount 100) and
        /// returns the document guid that the tests pass as the document argument.
        /// </summary>
        static string Store(SQLStorage.Storage storage) =>
            Samples.StoreCfdi(storage, Guid, "AAA010101AAA", new DateTime(2024, 5, 1), 100m);

        /// <summary>
        /// Builds the command line that Host.Program.Call takes: the method name, a space, then the
        /// arguments as a JSON array. For example, ("GetMetadataApp", Session, "bad", "Notes")
        /// becomes GetMetadataApp ["4444...","bad","Notes"]. The answer is the JSON text of the
        /// result or an {"error":...} object.
        /// </summary>
        static string Call(SQLStorage.Storage storage, string method, params object[] args) =>
            Host.Program.Call(storage, method + " " + Newtonsoft.Json.JsonConvert.SerializeObject(args));

        // The fields that have a column, each with a value
        static readonly Dictionary<MetadataAppType, string> Fields = new Dictionary<MetadataAppType, string>
        {
            { MetadataAppType.Status, "Recibido" }, { MetadataAppType.Reference, "REF-1" }, { MetadataAppType.Notes, "nota" },
            { MetadataAppType.UserResponsible, "juan" }, { MetadataAppType.NoPaymentStatus, "sin pago" },
            { MetadataAppType.DateExpiration, "origen.xml" }, { MetadataAppType.Process, "proceso 1" }
        };

        [Fact]
        public void ApplicationFieldsAreSetReadAndRemoved()
        {
            var storage = Company.Fresh(Guid);
            // Three documents written three ways: a by session, b by company guid, c in one batch.
            // The " b" and " c" suffixes make a read from the wrong document fail its assert.
            string a = Store(storage), b = Store(storage), c = Store(storage);
            foreach (var f in Fields)
            {
                storage.SetMetadataApp(Session, a, f.Key, f.Value);
                storage.SetMetadataAppWOSession(Guid, b, f.Key, f.Value + " b");
            }
            storage.SetMetadataApps(Session, Fields.Select(f => new MetadataAppObj { GuidDocument = c, DataApp = new MetadataApp { AppType = f.Key, Value = f.Value + " c" } }).ToList());
            foreach (var f in Fields)
            {
                Assert.Equal(f.Value, storage.GetMetadataApp(Session, a, f.Key));
                Assert.Equal(f.Value + " b", storage.GetMetadataAppWOSession(Guid, b, f.Key));
                Assert.Equal(f.Value + " c", storage.GetMetadataApp(Session, c, f.Key));
            }
            // With 0 as the second argument, all three UserResponsible values come back in this
            // order. In ResponsibleUsersAreRecentDistinctSortedAndLimited, a 1 there gives a
            // single entry.
            Assert.Equal(new[] { "juan", "juan b", "juan c" }, storage.GetUsuariosResponsables(Session, 0));

            storage.RemoveMetadataApp(Session, a, MetadataAppType.Notes);
            // One call clears UserResponsible on both b and c.
            storage.RemoveMetadataApps(Session, new List<string> { b, c }, MetadataAppType.UserResponsible);
            // A removed field reads back as "" rather than null, and the other fields of the same
            // document are left as they were.
            Assert.Equal("", storage.GetMetadataApp(Session, a, MetadataAppType.Notes));
            Assert.Equal("REF-1", storage.GetMetadataApp(Session, a, MetadataAppType.Reference));
            Assert.Equal("", storage.GetMetadataAppWOSession(Guid, b, MetadataAppType.UserResponsible));
            Assert.Equal("", storage.GetMetadataApp(Session, c, MetadataAppType.UserResponsible));
            // After the removals only a's "juan" is left, because b and c lost theirs.
            Assert.Equal(new[] { "juan" }, storage.GetUsuariosResponsables(Session, 0));
        }

        [Fact]
        public void PayrollAndDeclarationDataRoundTrip()
        {
            var storage = Company.Fresh(Guid);
            string doc = Store(storage);
            // A document with no payroll data gives null, not an empty object.
            Assert.Null(storage.GetMetadataAppNominas(Session, doc));
            // A null payload must be accepted without throwing before the real one is saved.
            storage.SetMetadataAppNominas(Session, doc, null);
            storage.SetMetadataAppNominas(Session, doc, new AdditionalNominas
            {
                StartPeriodDate = new DateTime(2024, 5, 1), EndPeriodDate = new DateTime(2024, 5, 15, 12, 30, 0),
                Period = 9, Year = 2024, TotalPayroll = 1234.5
            });
            AdditionalNominas nominas = storage.GetMetadataAppNominas(Session, doc);
            Assert.Equal(new DateTime(2024, 5, 1), nominas.StartPeriodDate);
            // The 12:30 time of EndPeriodDate must survive the round trip, not only the date.
            Assert.Equal(new DateTime(2024, 5, 15, 12, 30, 0), nominas.EndPeriodDate);
            Assert.Equal((9, 2024, 1234.5), (nominas.Period, nominas.Year, nominas.TotalPayroll));

            // Declaration data is written by company guid and read back with GetMetadataApp as the
            // DeclaracionInformativa field, a serialized string that Serializer turns back into
            // AdditionalDoctoDigital.
            storage.setDoctoDigitalAditional(Guid, doc, new AdditionalDoctoDigital
            {
                EmisionDate = "2024-06-01", PdfAcknowledgmentGuid = "", XmlAcknowledgmentGuid = "acuse-xml",
                OperationNum = "123", PeriodDesc = "Mayo", FileName = "declaracion.xml"
            });
            var dec = Serializer.DeserializeObject<AdditionalDoctoDigital>(storage.GetMetadataApp(Session, doc, MetadataAppType.DeclaracionInformativa));
            // Compared after DateTime.Parse, so the stored text of EmisionDate may differ from
            // "2024-06-01" as long as it parses to that date.
            Assert.Equal(new DateTime(2024, 6, 1), DateTime.Parse(dec.EmisionDate));
            // The empty PdfAcknowledgmentGuid may come back as null or "", so both pass.
            Assert.Equal(("", "acuse-xml", "Mayo", "declaracion.xml"), (dec.PdfAcknowledgmentGuid ?? "", dec.XmlAcknowledgmentGuid, dec.PeriodDesc, dec.FileName));
            string undated = Store(storage);
            // An empty EmisionDate must also be saved; the assert below accepts null or "" for it.
            storage.setDoctoDigitalAditional(Guid, undated, new AdditionalDoctoDigital { EmisionDate = "", FileName = "sin fecha.xml" });
            dec = Serializer.DeserializeObject<AdditionalDoctoDigital>(storage.GetMetadataApp(Session, undated, MetadataAppType.DeclaracionInformativa));
            Assert.Equal(("", "sin fecha.xml"), (dec.EmisionDate ?? "", dec.FileName));
        }

        [Fact]
        public void DocumentStatusAndErrorAreSavedAndRead()
        {
            var storage = Company.Fresh(Guid);
            string doc = Store(storage);
            // A freshly stored document with no status saved yet reports NONE.
            Assert.Equal(MetadataEstatus.NONE, storage.GetActualDocumentStatus(Session, doc).Status);
            storage.SetMetadataApp(Session, doc, MetadataAppType.Status, "Recibido");
            // Status 1 saved with iError "0" under type "CFDI"; GetDocumentStatus then reports the
            // Recibido value set through the Status field just above.
            storage.SaveUpdateDocumentStatus(Guid, new DocumentStatus { DocumentGuid = System.Guid.Parse(doc), Status = 1, iError = "0", ErrorMessage = "" }, "CFDI");
            Assert.Equal(MetadataEstatus.Recibido, storage.GetDocumentStatus(Session, doc));

            storage.SaveUpdateDocumentStatusError(new ExceptionDSL("falló", "12109", null), Guid, doc, "CFDI");
            DocumentStatus error = storage.GetDocumentStatusError(Guid, doc);
            // Saving the exception 12109 keeps the Status 1 from the earlier save and takes the
            // code and message from the exception.
            Assert.Equal((1, "12109", "falló"), (error.Status, error.iError, error.ErrorMessage));
            ActualStatus actual = storage.GetActualDocumentStatus(Session, doc);
            // GetActualDocumentStatus combines the application Status with the code and message of
            // the saved error.
            Assert.Equal((MetadataEstatus.Recibido, "12109", "falló"), (actual.Status, actual.CodeError, actual.Error));
            Assert.True(actual.TimeStamp > DateTime.Now.AddDays(-1));
        }

        [Fact]
        public void AnErrorSavedAloneGivesStatusZeroAndAnUntypedSaveIsSkipped()
        {
            var storage = Company.Fresh(Guid);
            string doc = Store(storage), other = Store(storage);
            // An error saved for a document with no earlier status gives Status 0 along with the
            // error's code.
            storage.SaveUpdateDocumentStatusError(new ExceptionDSL("sin estado", "12107", null), Guid, doc, "CFDI");
            Assert.Equal((0, "12107"), (storage.GetDocumentStatusError(Guid, doc).Status, storage.GetDocumentStatusError(Guid, doc).iError));
            // This save omits the type argument, and the assert below expects no error code
            // recorded for that document.
            storage.SaveUpdateDocumentStatus(Guid, new DocumentStatus { DocumentGuid = System.Guid.Parse(other), Status = 1 });
            Assert.Null(storage.GetDocumentStatusError(Guid, other).iError);
        }

        [Fact]
        public void EmptyValuesAndMalformedGuidsTakeTheirPaths()
        {
            var storage = Company.Fresh(Guid);
            string doc = Store(storage);
            // "" through the session and null through the company guid must both leave the earlier
            // "nota" in place.
            storage.SetMetadataApp(Session, doc, MetadataAppType.Notes, "nota");
            storage.SetMetadataApp(Session, doc, MetadataAppType.Notes, "");
            storage.SetMetadataAppWOSession(Guid, doc, MetadataAppType.Notes, null);
            Assert.Equal("nota", storage.GetMetadataApp(Session, doc, MetadataAppType.Notes));
            // Description is not among Fields; the write is accepted but the field still reads
            // back "".
            storage.SetMetadataApp(Session, doc, MetadataAppType.Description, "sin columna");
            Assert.Equal("", storage.GetMetadataApp(Session, doc, MetadataAppType.Description));

            // For the malformed document guid "bad", GetDocumentStatusError answers with an error
            // object while GetMetadataApp answers an empty JSON string.
            Assert.Contains("\"error\"", Call(storage, "GetDocumentStatusError", Guid, "bad"));
            Assert.Equal("\"\"", Call(storage, "GetMetadataApp", Session, "bad", "Notes"));
        }

        [Fact]
        public void SetMetadataAppWaitsForAnExclusiveProcessAndFreesTheSemaphore()
        {
            var storage = Company.Fresh(Guid);
            string doc = Store(storage), backup = System.Guid.NewGuid().ToString();
            // Registers a BackupIndex process with guid backup for the company, so writes to it
            // must be refused until the process is ended.
            ProviderDictionary.canProcessProviderException(Guid, ProviderProcess.BackupIndex, backup);
            try
            {
                // Through Call, the refusal arrives as an error object with code 12207 rather than
                // as a thrown exception.
                Assert.StartsWith("{\"error\":\"12207\"", Call(storage, "SetMetadataApp", Session, doc, "Notes", "x"));
            }
            finally
            {
                // Writing "0|0|0|||" for the same process guid ends it. It sits in finally so a
                // failed assert does not leave the company blocked for later tests. In
                // ARunningProcessBlocksTheCompanyUntilItEnds, GetProcessStatus is "" after this
                // same write.
                ProviderDictionary.setValueDictionaryProcess(Guid, "0|0|0|||", ProviderProcess.BackupIndex, backup);
            }
            // The refused write must not have stored anything.
            Assert.Equal("", storage.GetMetadataApp(Session, doc, MetadataAppType.Notes));
            storage.SetMetadataApp(Session, doc, MetadataAppType.Notes, "x");
            storage.SetMetadataAppWOSession(Guid, doc, MetadataAppType.Process, "p");
            // Once the two writes on the freed company have returned, validateStatusProcesses must
            // give 1 for it.
            Assert.Equal(1, ProviderDictionary.validateStatusProcesses(Guid));
            Assert.Equal("x", storage.GetMetadataApp(Session, doc, MetadataAppType.Notes));
        }

        [Fact]
        public void ResponsibleUsersAreRecentDistinctSortedAndLimited()
        {
            var storage = Company.Fresh(Guid);
            string old = System.Guid.NewGuid().ToString();
            // Metadata built by hand with a 2020 TimeStamp, so this document is older than the
            // ones Store adds.
            string xml = "<Metadata Type=\"CFDI\"><GuidDocument>" + old + "</GuidDocument><TimeStamp>2020-01-01T00:00:00</TimeStamp><Document>"
                + Samples.Cfdi("AAA010101AAA", "XAXX010101000", new DateTime(2020, 1, 1), 5m, System.Guid.NewGuid().ToString().ToUpper()) + "</Document></Metadata>";
            storage.IndexFile(Guid, old + ".xml", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)));
            storage.SetMetadataApp(Session, old, MetadataAppType.UserResponsible, "antiguo");
            foreach (string user in new[] { "pedro", "Ana", "ana ", "pedro" })
                storage.SetMetadataApp(Session, Store(storage), MetadataAppType.UserResponsible, user);
            // "antiguo" is saved, yet the list below leaves it out, so the old document's user is
            // not counted.
            Assert.Equal("antiguo", storage.GetMetadataApp(Session, old, MetadataAppType.UserResponsible));
            // From "pedro", "Ana", "ana " and "pedro" the list must be exactly ana and pedro:
            // trimmed, merged regardless of case and sorted. The lowercasing is there because the
            // test does not fix which spelling of ana is kept.
            Assert.Equal(new[] { "ana", "pedro" }, storage.GetUsuariosResponsables(Session, 0).Select(u => u.ToLower()));
            Assert.Single(storage.GetUsuariosResponsables(Session, 1));
        }
    }
}
