/*
 * Validates certificates held as base64 text. DocumentCertificate checks a private key against its
 * certificate: the key must decrypt with the password and share the certificate's RSA modulus, the
 * subject must contain the expected Rfc, and the certificate must not be expired. Any failed check
 * or exception becomes code 12009, and a testing issuer adds a warning. DocumentPublicCertificate
 * parses a public certificate, fills its CertificateInfo, and reports the CSD status of a stored
 * certificate by serial. Its static helpers load certificates and build CertificateInfo for both
 * classes, and ValidateDocumentResponse turns pipe-separated codes into messages.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DigitalStorageRepository.Parameters.Certificado;
using DSLCommon;
using SQLStorage.Repository.Certificado;

namespace StorageBaseEntities
{
    public class ValidateDocumentResponse
    {
        public bool HasError { get; set; }
        public bool HasWarning { get; set; }
        public string CodError { get; set; }
        public string ErrorMessage { get; set; }
        public string WarningCodError { get; set; }

        public string GetErrorMessageFromArray(string errors)
        {
            // Empty segments are dropped, and each code is replaced by its message or kept when
            // the message is null: "a||b" gives "msgA|b" if only a has a message.
            return string.Join("|", errors.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(code => DSLErrorHandler.DSLErrorConvert(code).SaciMessage ?? code));
        }
    }

    public class DocumentCertificate
    {
        private readonly Guid guidDocument;
        private readonly string rfc;
        private readonly Certificado certificado;

        public DocumentCertificate(string guidDSL, Guid guidDocument, string rfc, Certificado certificado)
        {
            this.guidDocument = guidDocument;
            this.rfc = rfc;
            this.certificado = certificado;
        }

        public ValidateDocumentResponse ValidateDocument(string password)
        {
            // The error and warning messages start empty rather than null.
            var response = new ValidateDocumentResponse { ErrorMessage = string.Empty, WarningCodError = string.Empty };
            try
            {
                X509Certificate2 x509 = DocumentPublicCertificate.LoadCertificate(certificado.LlavePublica);
                using (RSA key = RSA.Create())
                using (RSA publicKey = x509.GetRSAPublicKey())
                {
                    // A null password is treated as empty. LlavePrivada must be base64 of an
                    // encrypted PKCS#8 key; a wrong password or format throws, and the catch below
                    // turns that into an error.
                    key.ImportEncryptedPkcs8PrivateKey(password ?? string.Empty, Convert.FromBase64String(certificado.LlavePrivada), out _);
                    // The key matches when its RSA modulus equals the certificate's; a certificate
                    // without an RSA public key counts as a mismatch.
                    bool keyMatches = publicKey != null && key.ExportParameters(false).Modulus.SequenceEqual(publicKey.ExportParameters(false).Modulus);
                    // A case-insensitive substring test on the subject after trimming: " abc "
                    // matches a subject containing "ABC". A null or empty rfc always passes.
                    bool rfcMatches = string.IsNullOrEmpty(rfc) || x509.Subject.ToUpper().Contains(rfc.Trim().ToUpper());
                    // NotAfter is compared with local current time.
                    if (!keyMatches || !rfcMatches || x509.NotAfter < DateTime.Now)
                    {
                        response.HasError = true;
                    }
                }
                // Info is filled even when a check above failed; only an exception skips it.
                certificado.CertificateInf = DocumentPublicCertificate.GetCertificateInfo(x509, guidDocument);
                // A testing certificate raises a warning, not an error.
                if (certificado.CertificateInf.IsTestingCertificate)
                {
                    response.HasWarning = true;
                    response.WarningCodError = "12006|";
                }
            }
            catch (Exception)
            {
                // Any exception, such as bad base64, a wrong password or an unreadable
                // certificate, becomes an error, and CertificateInf may then stay unset.
                response.HasError = true;
            }
            // All failures report the same code, so the response does not say which check failed.
            if (response.HasError)
            {
                response.CodError = "12009";
                response.ErrorMessage = "12009|";
            }
            return response;
        }

        public object GetDocument()
        {
            // Returns the same Certificado instance, with CertificateInf filled if
            // ValidateDocument got that far.
            return certificado;
        }
    }

    public class DocumentPublicCertificate
    {
        private readonly CertificadoPublico certificado;

        public DocumentPublicCertificate(string type, Guid guidDocument) : this(type, guidDocument, new CertificadoPublico())
        {
        }

        public DocumentPublicCertificate(string type, Guid guidDocument, CertificadoPublico certificado)
        {
            GuidDocument = guidDocument;
            this.certificado = certificado;
        }

        public Guid GuidDocument { get; set; }

        public ValidatePublicCerResponse ValidateDocument()
        {
            X509Certificate2 x509;
            try
            {
                // Only parsing is checked here, with no key, Rfc or expiry test; a load failure is
                // wrapped in an ExceptionDSL carrying code 12009 and its message.
                x509 = LoadCertificate(certificado.LlavePublica);
            }
            catch (Exception ex)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", ex);
            }
            certificado.CertificateInf = GetCertificateInfo(x509, GuidDocument);
            return new ValidatePublicCerResponse { CertificadoPublico = certificado };
        }

        public static RecordCSDStatus GetFullCSDStatus(string serialNumber)
        {
            // Looks the certificate up by serial through CertificadoPublicoRepository; a record
            // without CertificateInf throws with code 12009.
            CertificadoPublico certificado = new CertificadoPublicoRepository("").GetResult(new CertificadoPublicoParameter { Serial = serialNumber });
            if (certificado.CertificateInf == null)
            {
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12009").SaciMessage, "12009", new Exception("12009"));
            }
            return new RecordCSDStatus
            {
                SerialNumber = certificado.CertificateInf.SerialNumber,
                NotBefore = certificado.CertificateInf.NotBefore,
                NotAfter = certificado.CertificateInf.NotAfter,
                ActualCSDStatus = GetActualCSDStatus(certificado.CertificateInf.NotAfter)
            };
        }

        internal static X509Certificate2 LoadCertificate(string base64)
        {
            // Decodes base64 and parses the bytes as one certificate; invalid base64 throws
            // FormatException before parsing.
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
        }

        internal static CertificateInfo GetCertificateInfo(X509Certificate2 x509, Guid guidDocument)
        {
            return new CertificateInfo
            {
                GuidCertificate = guidDocument.ToString(),
                SerialNumber = Util.getCertNumber(x509),
                NotBefore = x509.NotBefore,
                NotAfter = x509.NotAfter,
                SubjectName = x509.SubjectName != null ? x509.SubjectName.Name : "",
                IssuerName = x509.IssuerName != null ? x509.IssuerName.Name : "",
                IsTestingCertificate = x509.Issuer.ToLower().Contains("prueba"),
                ActualCSDStatus = GetActualCSDStatus(x509.NotAfter)
            };
        }

        private static CertificateInfoActualCSDStatus GetActualCSDStatus(DateTime notAfter)
        {
            // Both times are local; a certificate whose NotAfter equals the current moment is
            // still Active.
            return notAfter < DateTime.Now ? CertificateInfoActualCSDStatus.Expired : CertificateInfoActualCSDStatus.Active;
        }
    }
}
