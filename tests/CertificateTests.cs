/*
 * Exercises certificate and fiscal-document handling of the storage provider through xUnit facts.
 * The Csd helper generates a fresh self-signed RSA certificate and encrypted key per call, so each
 * fact works on material no earlier run stored. Company CSDs are stored through three setter
 * variants, then read back as info, as a list and as complete records. Bad input is driven through
 * Call, so the fact sees the host's JSON error text instead of an exception. Public certificates
 * go to a directory searched by serial, query and status, and indexed XML is read back as parsed
 * CFDI, CFD and acuse objects.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DSLCommon;
using Newtonsoft.Json.Linq;
using StorageBaseEntities;
using Xunit;

namespace Tests
{
    // Certificates and fiscal documents, on the company of session 7777... in src/sessions.json.
    public class CertificateTests
    {
        const string Session = "77777777-7777-7777-7777-777777777777";
        const string Guid = "aaaaaaaa-0000-0000-0000-000000000007";
        const string Rfc = "CDS070707MN7";
        const string Password = "Secret123";

        // A CSD as the host sends it: the .cer (DER) and the .key (encrypted PKCS#8 DER), both base64.
        static (string cer, string key, string serial) Csd(string rfc, string cn = "CERTIFICADOS DEMO SIETE", int days = 365, string password = Password)
        {
            using var rsa = RSA.Create(2048);
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(cn);
            name.Add("2.5.4.45", rfc);
            var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity runs from days-400 to days from now. The default 365 gives a certificate
            // valid from 35 days ago to 365 days ahead, while days: -1 gives one that ended
            // yesterday after starting 401 days ago.
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(days - 400), DateTimeOffset.Now.AddDays(days));
            // The key is encrypted with AES-256-CBC, using a key derived from the password with
            // SHA-256 over 2048 iterations; the storage must use the same password to open it.
            byte[] key = rsa.ExportEncryptedPkcs8PrivateKey(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048));
            return (Convert.ToBase64String(cert.RawData), Convert.ToBase64String(key), cert.SerialNumber);
        }

        /// <summary>
        /// Sends "method [args as compact JSON array]" through the host entry point and returns its
        /// answer text, which carries an error object when the storage call fails.
        /// </summary>
        static string Call(SQLStorage.Storage storage, string method, params object[] args)
            => Host.Program.Call(storage, method + " " + JArray.FromObject(args).ToString(Newtonsoft.Json.Formatting.None));

        [Fact]
        public void CompanyCertificatesAreStoredAndReadBack()
        {
            var storage = Company.Fresh(Guid);
            var csd = Csd(Rfc);
            var test = Csd(Rfc, "AC DE PRUEBAS");
            // SetCertificate takes the password as base64 of its UTF-8 bytes, whereas
            // SetCertificateBase and SetCertificateWithRFC take it in plain text.
            string viaCer = storage.SetCertificate(Session, csd.cer, csd.key, Convert.ToBase64String(Encoding.UTF8.GetBytes(Password)));
            string viaBase = storage.SetCertificateBase(Session, test.cer, test.key, Password);
            var other = Csd("XYZ010101AB1");
            // This certificate carries another RFC than the company's; it is accepted because that
            // RFC is passed explicitly, unlike the foreign case refused in the next fact.
            string viaRfc = storage.SetCertificateWithRFC(Session, other.cer, other.key, Password, "XYZ010101AB1");

            CertificateInfo info = storage.GetCertificateInfo(Session, viaCer);
            Assert.Equal(viaCer, info.GuidCertificate);
            Assert.Equal(csd.serial, info.SerialNumber);
            Assert.Contains(Rfc, info.SubjectName);
            Assert.False(info.IsTestingCertificate);
            // Only the certificate whose common name is "AC DE PRUEBAS" is expected to be flagged
            // as a testing certificate.
            Assert.True(storage.GetCertificateInfo(Session, viaBase).IsTestingCertificate);

            // a new provider, as a host starts: the list finds the session's company by itself
            var list = new SQLStorage.Storage().GetCertificateList(Session);
            // Both sides are sorted because the test fixes no order for the returned list.
            Assert.Equal(new[] { viaBase, viaCer, viaRfc }.OrderBy(g => g), list.Select(i => i.GuidCertificate).OrderBy(g => g));

            Certificado complete = storage.getCertificateComplete(Session, viaCer);
            Assert.Equal(csd.cer, complete.LlavePublica);
            Assert.Equal(csd.key, complete.LlavePrivada);
            // The variant without a session takes the company guid and the certificate's RFC
            // instead.
            Assert.Equal(other.cer, storage.getCertificateCompleteWOSession(Guid, viaRfc, "XYZ010101AB1").LlavePublica);
        }

        [Fact]
        public void AnInvalidCertificateIsRefused()
        {
            var storage = Company.Fresh(Guid);
            var csd = Csd(Rfc);
            // Each refusal answers the same error code: a wrong password, and on the next line a
            // key from a second, unrelated pair that does not match the certificate.
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateBase", Session, csd.cer, csd.key, "wrong"));
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateBase", Session, csd.cer, Csd(Rfc).key, Password));
            var expired = Csd(Rfc, days: -1);
            // An expired certificate and one whose RFC differs from the company's are refused as
            // well.
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateBase", Session, expired.cer, expired.key, Password));
            var foreign = Csd("XYZ010101AB1");
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateBase", Session, foreign.cer, foreign.key, Password));
            // Passing an RFC that differs from the one inside the certificate is refused too, and
            // so is an empty certificate.
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateWithRFC", Session, csd.cer, csd.key, Password, "XYZ010101AB1"));
            Assert.Contains("\"error\":\"12009\"", Call(storage, "SetCertificateBase", Session, "", csd.key, Password));
            // None of the refused calls may leave a row behind.
            Assert.Empty(storage.GetCertificateList(Session));
        }

        [Fact]
        public void PublicCertificatesLiveInTheDirectory()
        {
            // No company is set up; the directory is reached without one, and the freshly
            // generated serial is unknown to it until SetPublicCertificate.
            var storage = new SQLStorage.Storage();
            var csd = Csd(Rfc);
            Assert.False(storage.ValidatePublicCertificate(csd.cer).isInDSLPublicCertificate);
            // An unknown serial yields a record whose LlavePublica is null, not a null record.
            Assert.Null(storage.SearchPublicCertificateBySerie(csd.serial).LlavePublica);

            string serial = storage.SetPublicCertificate(csd.cer);
            Assert.Equal(csd.serial, serial);
            var validated = storage.ValidatePublicCertificate(csd.cer);
            Assert.True(validated.isInDSLPublicCertificate);
            Assert.Equal(serial, validated.CertificadoPublico.CertificateInf.SerialNumber);
            Assert.Equal(csd.cer, storage.SearchPublicCertificateBySerie(serial).LlavePublica);
            var all = storage.SearchPublicCertificateDSL(Session, "", 0, 1000, "", true, SortFieldType.Text);
            Assert.Contains(all.HeadersPublicCert, h => h.SerialNumber == serial);
            // TotalRows counts every match regardless of page, so page 1 of size 2 reports the
            // same total as page 0 of size 1000.
            Assert.Equal(all.TotalRows, storage.SearchPublicCertificateDSL(Session, "", 1, 2, "", true, SortFieldType.Text).TotalRows);
            // A "NumSerieCert:" term filters on the serial; the freshly generated serial matches
            // exactly one header, while "0000" matches none.
            Assert.Equal(serial, storage.SearchPublicCertificateDSL(Session, "NumSerieCert:" + serial, 0, 1000, "", true, SortFieldType.Text).HeadersPublicCert.Single().SerialNumber);
            Assert.Empty(storage.SearchPublicCertificateDSL(Session, "NumSerieCert:0000", 0, 1000, "", true, SortFieldType.Text).HeadersPublicCert);
            RecordCSDStatus status = storage.GetFullCSDStatus(serial);
            Assert.Equal(CertificateInfoActualCSDStatus.Active, status.ActualCSDStatus);
            Assert.True(status.NotAfter > DateTime.Now);

            // An unknown serial and a base64 string that is not a certificate both come back as
            // the host's error answer.
            Assert.Contains("\"error\":\"12009\"", Call(storage, "GetFullCSDStatus", "0000"));
            Assert.Contains("\"error\":\"12009\"", Call(storage, "ValidatePublicCertificate", "bm90IGEgY2VydA=="));
        }

        [Fact]
        public void FiscalDocumentsAreRebuiltFromTheirXml()
        {
            var storage = Company.Fresh(Guid);
            // Three independent guids name the CFDI, the CFD and the acuse files; the UUID is
            // upper-cased before it goes into the CFDI.
            string cfdi = System.Guid.NewGuid().ToString(), cfd = System.Guid.NewGuid().ToString(), acuse = System.Guid.NewGuid().ToString();
            string uuid = System.Guid.NewGuid().ToString().ToUpper();
            storage.IndexFile(Guid, cfdi + ".xml", Samples.Metadata("CFDI", cfdi, Samples.Cfdi(Rfc, "XAXX010101000", new DateTime(2024, 3, 5), 116m, uuid)));
            // The CFD uses the older namespace with lower-case attribute names; its subTotal
            // "50.00" and total "58.00" are expected back as 50m and 58m.
            storage.IndexFile(Guid, cfd + ".xml", Samples.Metadata("CFD", cfd,
                "<Comprobante xmlns=\"http://www.sat.gob.mx/cfd/2\" version=\"2.2\" serie=\"B\" folio=\"7\" fecha=\"2010-06-01T09:00:00\" subTotal=\"50.00\" total=\"58.00\""
                + " noCertificado=\"00001000000100000001\" tipoDeComprobante=\"ingreso\"><Emisor rfc=\"" + Rfc + "\" nombre=\"Emisor CFD\"/><Receptor rfc=\"XEXX010101000\" nombre=\"Cliente CFD\"/></Comprobante>"));
            // The acuse lists the CFDI's UUID with status 201, which GetAcuse is expected to
            // return as one folio.
            storage.IndexFile(Guid, acuse + ".xml", Samples.Metadata("Acuse", acuse,
                "<Acuse xmlns=\"http://cancelacfd.sat.gob.mx\" Fecha=\"2024-03-06T11:00:00\" RfcEmisor=\"" + Rfc + "\"><Folios><UUID>" + uuid + "</UUID><EstatusUUID>201</EstatusUUID></Folios></Acuse>"));

            var byGuid = storage.GetComprobanteCFDI(Session, cfdi);
            // Comparing tuples checks all four fields in one assertion.
            Assert.Equal((Rfc, "XAXX010101000", 116m, "4.0"), (byGuid.Emisor.rfc, byGuid.Receptor.rfc, byGuid.total, byGuid.version));

            // a new provider, as a host starts: the search finds the session's company by itself
            var byUuid = new SQLStorage.Storage().GetComprobanteCFDIByUUID(Session, uuid);
            Assert.Equal((Rfc, "XAXX010101000", 116m), (byUuid.Emisor.rfc, byUuid.Receptor.rfc, byUuid.total));
            Assert.Equal(uuid, byUuid.Complemento.TimbreFiscalDigital.UUID);
            // An unmatched UUID yields an empty comprobante whose Emisor is null, not a null
            // result; an unknown guid behaves the same way.
            Assert.Null(storage.GetComprobanteCFDIByUUID(Session, System.Guid.NewGuid().ToString()).Emisor);

            var old = storage.GetComprobanteCFD(Session, cfd);
            Assert.Equal((Rfc, "Cliente CFD", 50m, 58m, "B"), (old.Emisor.rfc, old.Receptor.nombre, old.subTotal, old.total, old.serie));

            var ack = storage.GetAcuse(Session, acuse);
            Assert.Equal(Rfc, ack.RfcEmisor);
            Assert.Equal((uuid, "201"), (ack.Folios.Single().UUID, ack.Folios.Single().EstatusUUID));

            Assert.Null(storage.GetComprobanteCFDI(Session, System.Guid.NewGuid().ToString()).Emisor);
        }
    }
}
