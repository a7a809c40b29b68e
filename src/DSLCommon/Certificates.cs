/*
 * Data shapes for certificate handling. CertificateInfo holds one certificate's serial number,
 * validity window, subject, issuer, test flag and status. The other classes wrap it with key
 * material, a source type, paging fields or a status record.
 */
using System;

namespace DSLCommon
{
    /// <summary>
    /// Recorded status of a certificate, kept apart from the NotBefore and NotAfter dates; Active
    /// is the default value.
    /// </summary>
    public enum CertificateInfoActualCSDStatus
    {
        Active,
        Expired,
        Revoked
    }

    public enum CertificateSATType
    {
        SeenByDirectory
    }

    public class CertificateInfo
    {
        public string GuidCertificate { get; set; }
        public string SerialNumber { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string SubjectName { get; set; }
        public string IssuerName { get; set; }
        public bool IsTestingCertificate { get; set; }
        public CertificateInfoActualCSDStatus ActualCSDStatus { get; set; }
    }

    /// <summary>
    /// Pairs a public key and a private key, both held as strings, with the certificate's details.
    /// </summary>
    public class Certificado
    {
        public string LlavePublica { get; set; }
        public string LlavePrivada { get; set; }
        public CertificateInfo CertificateInf { get; set; }
    }

    public class CertificadoPublico
    {
        public string LlavePublica { get; set; }
        public CertificateInfo CertificateInf { get; set; }
        public CertificateSATType CertificateSATType { get; set; }
    }

    public class ValidatePublicCerResponse
    {
        public CertificadoPublico CertificadoPublico { get; set; }
        public bool isInDSLPublicCertificate { get; set; }
    }

    public class HeaderPublicCert
    {
        public string SerialNumber { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsTestingCertificate { get; set; }
        public CertificateInfoActualCSDStatus ActualCSDStatusField { get; set; }
    }

    /// <summary>
    /// Paging envelope: TotalRows, FromRow and ToRow travel with the array of headers for one page.
    /// </summary>
    public class ListHeadersPublicCert
    {
        public int TotalRows { get; set; }
        public int FromRow { get; set; }
        public int ToRow { get; set; }
        public HeaderPublicCert[] HeadersPublicCert { get; set; }
    }

    /// <summary>
    /// Status record for one serial number, with CertificateInfo's dates and status but no subject
    /// or issuer.
    /// </summary>
    public class RecordCSDStatus
    {
        public string SerialNumber { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CertificateInfoActualCSDStatus ActualCSDStatus { get; set; }
    }
}
