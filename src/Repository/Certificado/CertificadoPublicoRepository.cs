/*
 * Looks up a public certificate by serial number through a stored procedure whose name comes from
 * the GetPublicCertificate app setting, run with the "DB_Directory" target. The serial is sent as
 * a quoted criteria text. The first row fills the public key and the certificate info, and the
 * result is marked SeenByDirectory. No match, an unknown parameter type or any GetResults call
 * returns empty results.
 */
using System;
using System.Collections.Generic;
using DigitalStorageRepository.Certificado;
using DigitalStorageRepository.Parameters.Certificado;
using DSLCommon;
using SQLStorage.Repository.SQLQM;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;

namespace SQLStorage.Repository.Certificado
{
    public class CertificadoPublicoRepository : DigitalStorageRepository.Certificado.CertificadoPublicoRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;
        /// <summary>
        /// The company key defaults to empty when none is passed.
        /// </summary>
        public CertificadoPublicoRepository(string GuidEmpresa="") 
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
		}
        public override CertificadoPublico GetResult<TParameter>(TParameter parametros)
        {
            CertificadoPublico certPublico = new CertificadoPublico();
            List<IDataParameter> spParams = new List<IDataParameter>();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Certificado.CertificadoPublicoParameter":
                    parametros.GetType().ToString();
                    CertificadoPublicoParameter certPubParam = (CertificadoPublicoParameter)(object)parametros;
                    // A missing GetPublicCertificate setting makes ToString throw
                    // NullReferenceException before any query runs.
                    string query= System.Configuration.ConfigurationManager.AppSettings["GetPublicCertificate"].ToString();
                    // The criteria is a filter text: a null Serial becomes empty and each quote is
                    // doubled, so O'B becomes NumeroSerie='O''B'.
                    spParams.Add(new SqlParameter("@Criteria", "NumeroSerie='" + (certPubParam.Serial ?? string.Empty).Replace("'", "''") + "'"));
                    System.Data.DataTable res = _dataContext.ExecuteStoredProcWithResults(query, spParams, "DB_Directory");

                    // With no row, certPublico keeps its defaults, including a null
                    // CertificateInf.
                    if (res.Rows.Count > 0)
                    {
                        certPublico.CertificateSATType = CertificateSATType.SeenByDirectory;
                        certPublico.LlavePublica = res.Rows[0]["LlavePublica"].ToString();
                        certPublico.CertificateInf = new CertificateInfo
                        {
                            SerialNumber = res.Rows[0]["NumeroSerie"].ToString(),
                            IssuerName = res.Rows[0]["IssuerName"].ToString(),
                            SubjectName = res.Rows[0]["SubjectName"].ToString(),
                            NotBefore = DateTime.Parse(res.Rows[0]["FechaInicial"].ToString()),
                            NotAfter = DateTime.Parse(res.Rows[0]["FechaFinal"].ToString()),
                            IsTestingCertificate = bool.Parse(res.Rows[0]["IsTesting"].ToString())
                        };
                    }
                    break;
                default:
                    break;
            }
            return certPublico;
        }
        public override IEnumerable<CertificadoPublico> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<CertificadoPublico> certPublicoList = new List<CertificadoPublico>();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                // Only the default case exists, so the list is always empty.
                default:
                    break;
            }
            return certPublicoList;
        }
    }
}
