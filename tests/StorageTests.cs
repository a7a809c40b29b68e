/*
 * Tests company lifecycle, error messages and ownership through SQLStorage.Storage. Company.Fresh
 * gives a test a known start: it removes the owners, deletes the company if it exists, and creates
 * it again. The assembly-wide CollectionBehavior turns off parallel runs, because several tests
 * recreate and delete the same companies. ErrorTests checks the error catalogue and the host's
 * answers. CompanyStorageTests covers metadata, versions, locks, deletion and owners.
 */
using System.Linq;
using DSLCommon;
using StorageBaseEntities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The company of session 1111... in src/sessions.json, made anew (owners left by an earlier run removed) for each test that asks for it.
    public static class Company
    {
        public const string Session = "11111111-1111-1111-1111-111111111111";
        public const string Guid = "aaaaaaaa-0000-0000-0000-000000000001";

        public static SQLStorage.Storage Fresh(string guid = Guid)
        {
            var storage = new SQLStorage.Storage();
            // Owners go first. DeleteIndex returns false while a company still has owners, so
            // without this step old documents could survive into the new run.
            storage.GetSecurityIndex(guid).ForEach(storage.DelSecurityIndex);
            if (storage.IndexExists(guid))
                storage.DeleteIndex(guid);
            storage.Create(guid);
            return storage;
        }
    }

    public class ErrorTests
    {
        [Fact]
        public void ErrorCodesAnswerWithTheCatalogueMessages()
        {
            // Known codes are replaced by their catalogue messages and unknown ones such as 99999
            // are kept as written. Each part is preceded by '|', and the trailing empty part adds
            // nothing.
            string answer = new SQLStorage.Storage().GetErrorMessageFromArray("12401|12109|99999|");
            Assert.Equal("|" + DSLErrorHandler.DSLErrorConvert("12401").SaciMessage
                + "|" + DSLErrorHandler.DSLErrorConvert("12109").SaciMessage + "|99999", answer);
            Assert.NotEmpty(DSLErrorHandler.DSLErrorConvert("12109").SaciMessage);
        }

        [Fact]
        public void HostAnswersAnUnknownSessionWithError12401()
        {
            // Call takes the same "Method [json arguments]" line the host reads. An unknown
            // session is answered with error 12401.
            string answer = Host.Program.Call(new SQLStorage.Storage(),
                "GetMetadataIndexSession [\"12345678-0000-0000-0000-000000000000\", \"" + Company.Guid + "\"]");
            Assert.StartsWith("{\"error\":\"12401\"", answer);
            // Arguments that can't be parsed give an error object with an empty code.
            Assert.StartsWith("{\"error\":\"\"", Host.Program.Call(new SQLStorage.Storage(), "GetIndexVersion [bad"));
        }
    }

    public class CompanyStorageTests
    {
        [Fact]
        public void AnOldVersionIsUpdatedInTheBackground()
        {
            var storage = Company.Fresh();
            storage.SetMetadataIndex(new IndexMetadata { guid = Company.Guid, alias = "Demo uno", version = "1.0.2.0" });
            Assert.True(storage.NeedsIndexUpdateVersion(Company.Guid));

            // The update runs in the background, so the test polls up to 50 times at 100 ms, about
            // five seconds, before asserting the new version.
            storage.IndexUpdateVersion(Company.Guid);
            for (int i = 0; i < 50 && storage.NeedsIndexUpdateVersion(Company.Guid); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(1030, storage.GetIndexVersion(Company.Guid));
        }

        [Fact]
        public void CreateSetMetadataAndDeleteACompany()
        {
            var storage = Company.Fresh();
            Assert.True(storage.IndexExists(Company.Guid));
            Assert.True(storage.IndexExistsSQL(Company.Guid));
            Assert.False(storage.IndexExists(System.Guid.NewGuid().ToString()));

            storage.SetMetadataIndex(new IndexMetadata { guid = Company.Guid, alias = "Demo uno", version = "1.0.3.0" });
            Assert.Equal("Demo uno", storage.GetMetadataIndex(Company.Guid).alias);
            Assert.Equal("Demo uno", storage.GetMetadataIndexSession(Company.Session, Company.Guid).alias);
            Assert.Equal(Company.Guid, storage.GetIndexInfo(Company.Guid).name);
            Assert.Contains(storage.GetIndexInfos().ListIndexDirectory, i => i.name == Company.Guid);
            Assert.Contains(storage.GetListStorageInfo(Company.Session), i => i.guidIndex == Company.Guid);
            Assert.Equal(1030, storage.GetIndexVersion(Company.Guid));
            Assert.False(storage.NeedsIndexUpdateVersion(Company.Guid));

            // The lock file lives in the company's directory under the indexLocationPath setting.
            string lockFile = System.IO.Path.Combine(System.Configuration.ConfigurationManager.AppSettings["indexLocationPath"], Company.Guid, IndexLock.FileName);
            storage.Locked(Company.Guid);
            Assert.True(System.IO.File.Exists(lockFile));
            storage.UnLocked(Company.Guid);
            Assert.False(System.IO.File.Exists(lockFile));
            // The session variants find the company through the session and create and remove the
            // same file.
            storage.LockedBySession(Company.Session);
            Assert.True(System.IO.File.Exists(lockFile));
            storage.UnLockedBySession(Company.Session);
            Assert.False(System.IO.File.Exists(lockFile));

            // After DeleteStorage the company no longer exists.
            Assert.True(storage.DeleteStorage(Company.Guid, Company.Session));
            Assert.False(storage.IndexExists(Company.Guid));
            Assert.True(storage.DeleteIndex(Company.Guid)); // a company without a directory row has no owners

            // Creating the company through the session makes both its SQL row and its local
            // directory.
            storage.CreateIndex(Company.Session, Company.Guid, "");
            Assert.True(storage.IndexExistsSQL(Company.Guid) && storage.localIndexExists(Company.Guid));
            storage.SetMetadataIndexSession(Company.Session, new IndexMetadata { guid = Company.Guid, alias = "Por sesión", version = "1.0.3.0" });
            // An alias set through the session shows up in the GetIndexInfosNumber listing.
            Assert.Equal("Por sesión", storage.GetIndexInfosNumber(false).ListIndexDirectory.Single(i => i.name == Company.Guid).alias);
        }

        [Fact]
        public void OwnersAreSetListedAndRemoved()
        {
            const string other = "aaaaaaaa-0000-0000-0000-000000000002";
            // A second company shows that removing an owner from one company leaves the same
            // member on the other.
            Company.Fresh(other);
            var storage = Company.Fresh();
            // Builds an owner with read always true and write as given, tagged with a name and an
            // RFC.
            IndexSecurityMember Owner(string index, string guid, bool write) => new IndexSecurityMember
            {
                index = index,
                read = true,
                write = write,
                member = new Member
                {
                    guid = guid,
                    type = MemberType.company,
                    MemberTags = new[] { new MemberTag { type = MemberTagType.Name, text = "Dueño" }, new MemberTag { type = MemberTagType.RFC, text = "CDU010101AB1" } }
                }
            };
            var owner = Owner(Company.Guid, System.Guid.NewGuid().ToString(), true);
            var reader = Owner(Company.Guid, System.Guid.NewGuid().ToString(), false);
            storage.SetSecurityIndex(owner);
            storage.SetSecurityIndex(reader);
            storage.SetSecurityIndex(Owner(other, owner.member.guid, true));
            Assert.Contains(storage.GetSecurityIndex(Company.Guid), o => o.member.guid == owner.member.guid && o.write);
            // The owners must appear in all three info lookups with their read and write flags.
            foreach (var info in new[] { storage.GetIndexInfo(Company.Guid), storage.GetIndexInfos().ListIndexDirectory.Single(i => i.name == Company.Guid),
                storage.GetIndexInfosNumber(false).ListIndexDirectory.Single(i => i.name == Company.Guid) })
            {
                Assert.Contains(info.securityMembers, o => o.member.guid == owner.member.guid && o.read && o.write);
                Assert.Contains(info.securityMembers, o => o.member.guid == reader.member.guid && o.read && !o.write);
            }
            // While the company has owners, DeleteIndex refuses and returns false.
            Assert.False(storage.DeleteIndex(Company.Guid));

            // The removal applies only to the member's own index, so the same member stays on the
            // other company.
            storage.DelSecurityIndex(owner);
            Assert.DoesNotContain(storage.GetSecurityIndex(Company.Guid), o => o.member.guid == owner.member.guid);
            Assert.Contains(storage.GetSecurityIndex(other), o => o.member.guid == owner.member.guid);
            storage.DelSecurityIndex(reader);

            // The session variants resolve the company through the session.
            storage.SetSecurityIndexMetadata(Company.Session, owner);
            Assert.Contains(storage.GetSecurityIndexSession(Company.Session, Company.Guid), o => o.member.guid == owner.member.guid);
            storage.DelSecurityIndexMetadata(Company.Session, owner);
            // Nothing is left, because the owner and the reader have both been removed.
            Assert.Empty(storage.GetSecurityIndexSession(Company.Session, Company.Guid));
        }
    }
}
