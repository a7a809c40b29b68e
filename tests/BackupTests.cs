/*
 * Backups, restores and merges are started by Storage methods that return a process guid, and
 * their outcome is read by polling. WaitCompleted polls GetBackupRestoreStatus, and
 * IndexMerger_out answers "" while a merge runs and "true" or "false" when it ends. Busy companies
 * are made with ProviderDictionary.canProcessProviderException and freed by writing "0|0|0|||" for
 * the same process guid, so that each test leaves the company usable.
 */
using System;
using System.IO;
using System.Threading;
using DSLCommon;
using DSLCommon.semaphore;
using DigitalStorageRepository.Parameters.Index;
using Xunit;

namespace Tests
{
    // Backup, restore, merge and processes, on companies 8 and 9.
    public class BackupTests
    {
        /// <summary>
        /// Each session reads the company with the same digit; a document stored under C8 is read
        /// back through S8.
        /// </summary>
        const string S8 = "88888888-8888-8888-8888-888888888888", C8 = "aaaaaaaa-0000-0000-0000-000000000008";
        const string S9 = "99999999-9999-9999-9999-999999999999", C9 = "aaaaaaaa-0000-0000-0000-000000000009";

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, about 10 seconds. The final assert makes a timeout
        /// fail with the last status. A status call that throws ends the wait at once with that
        /// exception.
        /// </summary>
        static void WaitCompleted(SQLStorage.Storage storage, string session, string guidProcess)
        {
            for (int i = 0; i < 100 && storage.GetBackupRestoreStatus(session, guidProcess, 0) != ProcessStatus.Completed; i++)
                Thread.Sleep(100);
            Assert.Equal(ProcessStatus.Completed, storage.GetBackupRestoreStatus(session, guidProcess, 0));
        }

        [Fact]
        public void BackupDeleteAndRestoreBringsTheDocumentsBack()
        {
            var storage = Company.Fresh(C8);
            string guid = Samples.StoreCfdi(storage, C8, "AAA010101AAA", new DateTime(2024, 1, 5), 100m);
            string xml = storage.GetXMLDocument(S8, guid);
            // The backup zip is written here, and RestoreIndex later finds it by process guid
            // alone.
            string dir = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["indexLocationPath"], "respaldos");

            // The returned process guid also names the zip, <guid>.zip in dir.
            string backup = storage.BackupIndex(S8, dir, true, "");
            WaitCompleted(storage, S8, backup);
            string zip = Path.Combine(dir, backup + ".zip");
            Assert.True(File.Exists(zip));
            // Asked by process guid rather than file path, a backup made by BackupIndex is typed
            // "sql".
            Assert.Equal("sql", storage.getBackupType(S8, backup));
            Assert.True(Guid.TryParse(storage.ExtractZip(S8, zip, dir), out _));

            storage.DeleteIndex(C8);
            // After DeleteIndex the document is gone and reading it throws ExceptionDSL, so the
            // equal XML after the restore shows the restore brought it back.
            Assert.Throws<ExceptionDSL>(() => storage.GetXMLDocument(S8, guid));
            string restore = storage.RestoreIndex(S8, backup); // by its name under indexLocationPath/respaldos
            WaitCompleted(storage, S8, restore);
            Assert.Equal(xml, storage.GetXMLDocument(S8, guid));
            File.Delete(zip);
        }

        [Fact]
        public void ALuceneBackupOfMetadataFilesIsMigratedIn()
        {
            var storage = Company.Fresh(C8);
            string guid = Guid.NewGuid().ToString(), uuid = Guid.NewGuid().ToString().ToUpper();
            // The zip is built by hand with one entry, <guid>.xml, holding the metadata text
            // decoded from the base64 that Samples.Metadata returns.
            string metadata = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Samples.Metadata("CFDI", guid,
                Samples.Cfdi("CCC010101CCC", "XAXX010101000", new DateTime(2024, 3, 5), 300m, uuid))));
            string zip = Path.Combine(Path.GetTempPath(), "lucene-" + guid + ".zip");
            using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(guid + ".xml").Open()))
                writer.Write(metadata);

            // Given a full path to such a zip, getBackupType answers "lucene", and RestoreIndex
            // takes the same path.
            Assert.Equal("lucene", storage.getBackupType(S8, zip));
            WaitCompleted(storage, S8, storage.RestoreIndex(S8, zip));
            Assert.Contains(uuid, storage.GetXMLDocument(S8, guid));
            File.Delete(zip);
        }

        [Fact]
        public void MergeLeavesTheDestinationWithBothSets()
        {
            var storage = Company.Fresh(C8);
            Company.Fresh(C9);
            string mine = Samples.StoreCfdi(storage, C8, "AAA010101AAA", new DateTime(2024, 1, 5), 100m);
            string theirs = Samples.StoreCfdi(storage, C9, "BBB010101BBB", new DateTime(2024, 2, 5), 200m);

            string merge = storage.IndexMerger(S8, C9, C8, true);
            // The merge guid is listed in the process status of the source company, C9.
            Assert.Contains(merge, storage.GetProcessStatus(C9));
            // Calls the worker directly with the parameter names indexSource, indexDestination and
            // includeMetadata; it must return true.
            Assert.True(storage.IndexMerger_worker(new System.Collections.Generic.Dictionary<string, object>
                { { "indexSource", C9 }, { "indexDestination", C8 }, { "includeMetadata", true } }));
            // running ("") from the start until the destination holds both sets
            string answer = "";
            // Up to 100 polls while the answer is still "".
            for (int i = 0; i < 100 && (answer = storage.IndexMerger_out(merge)) == ""; i++)
                Thread.Sleep(100);
            Assert.Equal("true", answer);
            // Through S8 the merged document must give the same XML as through S9, so it now
            // exists in C8 unchanged.
            Assert.Equal(storage.GetXMLDocument(S9, theirs), storage.GetXMLDocument(S8, theirs));
            Assert.True(storage.isMergeOnSQL(merge));
            // The merge guid is also followed by GetBackupRestoreStatus until Completed.
            WaitCompleted(storage, S8, merge);

            Assert.Contains("AAA010101AAA", storage.GetXMLDocument(S8, mine));
            // The source still holds its own document after the merge.
            Assert.Contains("BBB010101BBB", storage.GetXMLDocument(S9, theirs));

            // A busy source, a merge already running or a failed migration ends the merge as failed
            string busy = Guid.NewGuid().ToString();
            ProviderDictionary.canProcessProviderException(C9, ProviderProcess.RestoreIndex, busy, ProviderADD.Normal);
            merge = storage.IndexMerger(S8, C9, C8, false);
            // The busy process is ended before the answer is read, so "false" shows the merge
            // failed when it started, not that it is still waiting.
            ProviderDictionary.setValueDictionaryProcess(C9, "0|0|0|||", ProviderProcess.RestoreIndex, busy);
            Assert.Equal("false", storage.IndexMerger_out(merge));
            var merges = new SQLStorage.Repository.Index.IndexMergeRepository();
            // Registers a merge row from C9 to C8 straight in the repository through spMergeNew,
            // so the next IndexMerger finds a merge already running; spMergeEnd closes that row
            // afterwards.
            merges.GetResult(new IndexMergeRepositoryParameter { SPName = "spMergeNew", GuidProcess = busy, GuidSource = C9, GuidDestination = C8 });
            merge = storage.IndexMerger(S8, C9, C8, false);
            merges.GetResult(new IndexMergeRepositoryParameter { SPName = "spMergeEnd", GuidProcess = busy });
            Assert.Equal("false", storage.IndexMerger_out(merge));
            string stray = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["indexLocationPath"], C9, "stray.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(stray));
            // A file in the source folder that is not metadata, so a merge with metadata must
            // fail.
            File.WriteAllText(stray, "<a/>"); // not a metadata file
            merge = storage.IndexMerger(S8, C9, C8, true);
            // The loop only leaves early on "true", so on the expected failure it waits the full
            // 20 polls, about 2 seconds.
            for (int i = 0; i < 20 && storage.IndexMerger_out(merge) != "true"; i++)
                Thread.Sleep(100);
            // Deleted before the assert so a failed assert does not leave the file in C9's folder.
            File.Delete(stray);
            Assert.Equal("false", storage.IndexMerger_out(merge));
        }

        [Fact]
        public void ARunningProcessBlocksTheCompanyUntilItEnds()
        {
            // No Company.Fresh here; the test only registers and ends a process on C8 and reads
            // the process state.
            var storage = new SQLStorage.Storage();
            string running = Guid.NewGuid().ToString();
            // What RestoreIndex registers while its restore runs
            ProviderDictionary.canProcessProviderException(C8, ProviderProcess.RestoreIndex, running, ProviderADD.Normal);

            Assert.Contains(running, storage.GetProcessStatus(C8));
            // Both canProcessIndex and BackupIndex refuse the busy company with code 12207, while
            // C9 stays free.
            Assert.Equal("12207", Assert.Throws<ExceptionDSL>(() => storage.canProcessIndex(C8, 1)).CodeError);
            Assert.Equal("12207", Assert.Throws<ExceptionDSL>(() => storage.BackupIndex(S8, Path.GetTempPath(), true, "")).CodeError);
            Assert.True(storage.canProcessIndex(C9, 1));

            ProviderDictionary.setValueDictionaryProcess(C8, "0|0|0|||", ProviderProcess.RestoreIndex, running);
            Assert.Equal("", storage.GetProcessStatus(C8));
            // Ending the process with "0|0|0|||" clears the status to "" and frees the company
            // again.
            Assert.True(storage.canProcessIndex(C8, 1));

            Assert.True(storage.Reindex(C8));
            // getReindexStatus lists each company as guid|...|; with a semicolon after each entry,
            // and C8 must appear in it.
            Assert.Contains(C8 + "|0|0|0|||;", storage.getReindexStatus());
        }

        [Fact]
        public void AMissingBackupOrAFailedMergeAnswersWithItsError()
        {
            var storage = new SQLStorage.Storage();
            string missing = Path.Combine(Path.GetTempPath(), "no-such-dir-" + Guid.NewGuid(), "backup.zip");
            // For a path whose folder does not exist, getBackupType answers "".
            Assert.Equal("", storage.getBackupType(S8, missing));
            // RestoreIndex still returns a process guid; the failure only shows when the status is
            // read, as ExceptionDSL 12206 with the path in its message.
            string restore = storage.RestoreIndex(S8, missing);
            var error = Assert.Throws<ExceptionDSL>(() => storage.GetBackupRestoreStatus(S8, restore, 0));
            Assert.Equal("12206", error.CodeError);
            Assert.Contains("no-such-dir", error.Message);

            // An empty backup path is refused at once with a message that contains "ruta del
            // respaldo".
            Assert.Contains("ruta del respaldo", Assert.Throws<ExceptionDSL>(() => storage.BackupIndex(S8, "", true, "")).Message);

            // A destination that does not exist: spMergeNew refuses and the merge ends as failed
            string merge = storage.IndexMerger(S9, C9, Guid.NewGuid().ToString(), false);
            // Polls until "false", up to 100 times 100 ms, because the failure arrives while the
            // merge runs.
            for (int i = 0; i < 100 && storage.IndexMerger_out(merge) != "false"; i++)
                Thread.Sleep(100);
            Assert.Equal("false", storage.IndexMerger_out(merge));
            // with the error of the destination's backup, after which nothing more runs
            Assert.Contains("No existe el almacenamiento", Assert.Throws<ExceptionDSL>(() => storage.GetBackupRestoreStatus(S9, merge, 0)).Message);
        }
    }
}
