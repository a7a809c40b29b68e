/*
 * Loads a full certificate, its info plus public and private key values, from the company store by
 * certificate GUID. It uses the same JSON query form and first-row mapping as the info repository.
 * The parameter's IndexName rebinds the shared data context on each call. GetResults always
 * returns an empty list.
 */
using System;
using System.Collections.Generic;
using DigitalStorageRepository.Certificado;
using DigitalStorageRepository.Parameters.Certificado;
using DSLCommon;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Certificado
{
    public class CertificadoRepository : DigitalStorageRepository.Certificado.CertificadoRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;
        public CertificadoRepository()
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
		}
        public override DSLCommon.Certificado GetResult<TParameter>(TParameter parametros)
        {
            DSLCommon.Certificado cert = new DSLCommon.Certificado();
            // Created up front so callers always get a non-null CertificateInf, even when the GUID
            // is rejected or no row matches.
            cert.CertificateInf = new CertificateInfo();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Certificado.CertificadoDocumentParameter":
                    CertificadoDocumentParameter certDocParam = (CertificadoDocumentParameter)(object)parametros;
                    _dataContext.GuidEmpresa = certDocParam.IndexName;
                    Guid guidCertificate;
                    // A value that does not parse as a Guid never reaches the query text; the
                    // method then returns the empty certificate.
                    if (!Guid.TryParse(Convert.ToString(certDocParam.GuidDocument), out guidCertificate))
                    {
                        break;
                    }
                    // Requests the certificate columns, including both key columns, filtered on
                    // GuidCertificate equal to the parameter's value with operator code 0.
                    jsonConfig = @"{'ATTR':['GuidCertificate','LlavePublica','LlavePrivada','DocumentCertificadoNumSerieCert','Fecha_InicialCert',
                                  'Fecha_FinalCert','SubjectName','IssuerName','ActualCSDStatus','EsCertificadoPrueba'],
                                  'COND':[{'C':'GuidCertificate','V':['" + certDocParam.GuidDocument + @"'],'O':0}]}";
                    System.Data.DataTable res = _dataContext.GetDataQuery(jsonConfig,"");
                    // Only the first row is read; bool.Parse and DateTime.Parse throw
                    // FormatException on text they cannot read.
                    if (res.Rows.Count > 0)
                    {
                        cert.CertificateInf.GuidCertificate = res.Rows[0]["GuidCertificate"].ToString();
                        cert.CertificateInf.IssuerName = res.Rows[0]["IssuerName"].ToString();
                        cert.CertificateInf.IsTestingCertificate = bool.Parse(res.Rows[0]["EsCertificadoPrueba"].ToString());
                        cert.CertificateInf.NotAfter = DateTime.Parse(res.Rows[0]["Fecha_FinalCert"].ToString());
                        cert.CertificateInf.NotBefore = DateTime.Parse(res.Rows[0]["Fecha_InicialCert"].ToString());
                        cert.CertificateInf.SerialNumber = res.Rows[0]["DocumentCertificadoNumSerieCert"].ToString();
                        cert.CertificateInf.SubjectName = res.Rows[0]["SubjectName"].ToString();


                        // The key values are copied as the column's string form; a null column
                        // gives an empty string.
                        cert.LlavePublica = res.Rows[0]["LlavePublica"].ToString();
                        cert.LlavePrivada = res.Rows[0]["LlavePrivada"].ToString();
                    }
                    break;
            }
            return cert;
        }
        public override IEnumerable<DSLCommon.Certificado> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<DSLCommon.Certificado> certList = new List<DSLCommon.Certificado>();
            string t = parametros.GetType().ToString();
            // There is no matching case, so every parameter type gets the empty list.
            switch (t)
            {
                default:
                    break;
            }
            return certList;
        }
    }
}
