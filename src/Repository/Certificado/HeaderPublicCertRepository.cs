/*
 * Lists public certificate headers from the "DB_Directory" store, optionally filtered by a
 * "column:value" keyword. GetResult returns an empty header for every parameter. GetResults builds
 * a JSON query with at most one condition and reads rows starting at the paging start index. Every
 * header is reported with Active status.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DigitalStorageRepository.Certificado;
using DigitalStorageRepository.Parameters.Certificado;
using DSLCommon;
using Newtonsoft.Json;
using SQLStorage.Repository.SQLQM;

namespace SQLStorage.Repository.Certificado
{
    public class HeaderPublicCertRepository : DigitalStorageRepository.Certificado.HeaderPublicCertRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;
        public HeaderPublicCertRepository(string GuidEmpresa = "") 
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
		}
        public override HeaderPublicCert GetResult<TParameter>(TParameter parametros)
        {
            HeaderPublicCert certHeader = new HeaderPublicCert();
            string t = parametros.GetType().ToString();

            return certHeader;
        }
        public override IEnumerable<HeaderPublicCert> GetResults<TParameter>(TParameter parametros)
        {
            List<HeaderPublicCert> certHeaderList = new List<HeaderPublicCert>();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Certificado.HeaderPublicCertParameter":
                    HeaderPublicCertParameter hdrCertParam = (HeaderPublicCertParameter)(object)parametros;
                    // A null Keyword throws here; parts after the second are ignored.
                    string[] keywordParts = hdrCertParam.Keyword.Split(':');

                    // With two or more parts, the first is the column and the second the value,
                    // both escaped as single-quoted JSON strings: "X:Y" gives
                    // {'C':'X','V':['Y'],'O':0}. A keyword without ':' adds no condition.
                    jsonConfig = @"{'ATTR':['NumSerieCert','Fecha_InicialCert','Fecha_FinalCert',
                                  'EsCertificadoPrueba','LlavePublica','SubjectName','IssuerName'],
                                  'COND':[" + (keywordParts.Length > 1 ? "{'C':" + JsonConvert.ToString(keywordParts[0], '\'') + ",'V':[" + JsonConvert.ToString(keywordParts[1], '\'') + "],'O':0}" : "") + "]}";
                    System.Data.DataTable res = _dataContext.GetDataQuery(jsonConfig, "DB_Directory");
                    if (res.Rows.Count > 0)
                    {
                        // Rows before Paging.beginRange are skipped and every row after it is
                        // taken, with no end bound; a start at or past the row count gives an
                        // empty list.
                        for(int i=hdrCertParam.Paging.beginRange;i<res.Rows.Count;i++)
                        {
                            System.Data.DataRow certRow = res.Rows[i];
                            certHeaderList.Add(new HeaderPublicCert
                            {
                                SerialNumber = certRow["NumeroSerie"].ToString(),
                                StartDate = DateTime.Parse(certRow["FechaInicial"].ToString()),
                                EndDate = DateTime.Parse(certRow["FechaFinal"].ToString()),
                                IsTestingCertificate = bool.Parse(certRow["IsTesting"].ToString()),
                                ActualCSDStatusField = CertificateInfoActualCSDStatus.Active
                            });
                        }
                    }
                    break;
            }
            return certHeaderList;

        }
    }
}
