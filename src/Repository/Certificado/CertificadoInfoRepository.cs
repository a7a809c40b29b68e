/*
 * Reads certificate information from the company's store by passing a JSON query description to
 * DataContext.GetDataQuery. GetResult takes a CertificadoDocumentParameter, binds the context to
 * its IndexName and maps the first row matching its GUID. GetResults uses the parameter's string
 * form as the company key and maps every row without a filter. A lookup with no rows, or a
 * rejected GUID, yields an empty CertificateInfo.
 */
using System;
using System.Collections.Generic;
using DigitalStorageRepository.Certificado;
using DigitalStorageRepository.Parameters.Certificado;
using DSLCommon;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Certificado
{
    public class CertificadoInfoRepository : DigitalStorageRepository.Certificado.CertificadoInfoRepository
    {
        private string jsonConfig;
        /// <summary>
        /// Shared by both methods; GuidEmpresa is overwritten on every call, so the company key is
        /// whatever the last call set.
        /// </summary>
        private DataContext _dataContext;
        public CertificadoInfoRepository()
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
		}
        public override CertificateInfo GetResult<TParameter>(TParameter parametros)
        {
            CertificateInfo certInfo = new CertificateInfo();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Certificado.CertificadoDocumentParameter":
                    CertificadoDocumentParameter certDocParam = (CertificadoDocumentParameter)(object)parametros;
                    _dataContext.GuidEmpresa = certDocParam.IndexName;
                    Guid guidCertificate;
                    // Only a value that parses as a Guid is embedded in the query text; anything
                    // else breaks out and returns the empty CertificateInfo.
                    if (!Guid.TryParse(Convert.ToString(certDocParam.GuidDocument), out guidCertificate))
                    {
                        break;
                    }
                    // ATTR lists the columns to fetch; COND holds one condition on GuidCertificate
                    // with the parameter's value and operator code 0.
                    jsonConfig = @"{'ATTR':['GuidCertificate','LlavePublica','LlavePrivada','DocumentCertificadoNumSerieCert','Fecha_InicialCert',
                                  'Fecha_FinalCert','SubjectName','IssuerName','ActualCSDStatus','EsCertificadoPrueba'],
                                  'COND':[{'C':'GuidCertificate','V':['" + certDocParam.GuidDocument + @"'],'O':0}]}";
                    System.Data.DataTable res = _dataContext.GetDataQuery(jsonConfig,"");
                    // Only the first row is used. bool.Parse needs "True"/"False" in any case, and
                    // DateTime.Parse uses the current culture, so other text in those columns
                    // throws FormatException.
                    if (res.Rows.Count > 0)
                    {
                        certInfo.GuidCertificate = res.Rows[0]["GuidCertificate"].ToString();
                        certInfo.IssuerName = res.Rows[0]["IssuerName"].ToString();
                        certInfo.IsTestingCertificate = bool.Parse(res.Rows[0]["EsCertificadoPrueba"].ToString());
                        certInfo.NotAfter = DateTime.Parse(res.Rows[0]["Fecha_FinalCert"].ToString());
                        certInfo.NotBefore = DateTime.Parse(res.Rows[0]["Fecha_InicialCert"].ToString());
                        certInfo.SerialNumber = res.Rows[0]["DocumentCertificadoNumSerieCert"].ToString();
                        certInfo.SubjectName = res.Rows[0]["SubjectName"].ToString();
                    }
                    break;
            }
            return certInfo;
        }
        public override IEnumerable<CertificateInfo> GetResults<TParameter>(TParameter parametros)
        {
            List<CertificateInfo> certInfoList = new List<CertificateInfo>();
            // The parameter's ToString result is the company key, so passing the company GUID as a
            // string selects that company.
            _dataContext.GuidEmpresa = Convert.ToString(parametros);
            // An empty COND applies no condition, so every certificate row of the company is
            // returned.
            jsonConfig = @"{'ATTR':['GuidCertificate','NumSerieCert','Fecha_InicialCert','Fecha_FinalCert','EstadoCert',
                                  'EsCertificadoPrueba','LlavePublica','LlavePrivada','SubjectName','IssuerName'],
                                  'COND':[]}";
            System.Data.DataTable res = _dataContext.GetDataQuery(jsonConfig,"");
            if (res.Rows.Count > 0)
            {
                // Each row becomes one CertificateInfo in row order; the key columns are not
                // copied.
                foreach(System.Data.DataRow certRow in res.Rows)
                {
                    certInfoList.Add(new CertificateInfo
                    {
                        GuidCertificate = certRow["GuidCertificate"].ToString(),
                        IssuerName = certRow["IssuerName"].ToString(),
                        IsTestingCertificate = bool.Parse(certRow["EsCertificadoPrueba"].ToString()),
                        NotAfter = DateTime.Parse(certRow["Fecha_FinalCert"].ToString()),
                        NotBefore = DateTime.Parse(certRow["Fecha_InicialCert"].ToString()),
                        SerialNumber = certRow["DocumentCertificadoNumSerieCert"].ToString(),
                        SubjectName = certRow["SubjectName"].ToString()
                    });
                }
            }
            return certInfoList;

        }
    }
}
