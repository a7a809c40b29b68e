/*
 * Lists the owners recorded for one company as IndexSecurityMember entries. For a string argument,
 * GetResults runs two directory procedures, owners-by-company and company info. Both are keyed by
 * the GUID given to the constructor, not by the argument. Every member then gets the same set of
 * tags built from the company's RFC and Alias. Any other argument type returns an empty list
 * without querying.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SQLStorage.Repository.Index
{
    public class IndexSecurityMemberRepository : DigitalStorageRepository.Index.IndexSecurityMemberRepository
    {
        SQLStorage.Repository.SQLQM.DataContext _dataContext;
        /// <summary>
        /// Set alongside the data context's GuidEmpresa, so the query parameters and each returned
        /// member's index use the constructor GUID.
        /// </summary>
        private string _guidCompany = string.Empty;

        /// <summary>
        /// Constructor of IndexSecurityMemberRepository class
        /// </summary>
        /// <param name="guidCompany">Column GuidCompany of the company's row into DB_DIRECTORY database</param>
        public IndexSecurityMemberRepository(string guidCompany)
        {
            _dataContext = new Repository.SQLQM.DataContext();
            _dataContext.GuidEmpresa = guidCompany;
            _guidCompany = guidCompany;
        }

        public override IEnumerable<IndexSecurityMember> GetResults<TParameter>(TParameter parametros)
        {
            List<IndexSecurityMember> retValue = new List<IndexSecurityMember>();

            List<IDataParameter> dp = new List<IDataParameter>();

            string spName = string.Empty;
            string tipoParametro = parametros.GetType().ToString();
            // The string's value is never read; a string of any content selects this path.
            if (tipoParametro == "System.String")
            {
                //Get the accesses's type and owners registered for the company 
                spName = ConfigurationManager.AppSettings["GetOwnersByCompany"];
                dp.Add(new SqlParameter("@GuidCompany", this._guidCompany));
                DataTable dtResAccesses = _dataContext.ExecuteStoredProcWithResults(spName, dp, "DB_Directory");

                spName = ConfigurationManager.AppSettings["CompanyInfo"];
                // A fresh list keeps @GuidCompany from being sent to the second procedure, which
                // takes @pGuid instead.
                dp = new List<IDataParameter>();
                dp.Add(new SqlParameter("@pGuid", this._guidCompany));
                DataTable res = _dataContext.ExecuteStoredProcWithResults(spName, dp, "DB_Directory");

                //Set the MemberTags's company
                List<MemberTag> lmt = new List<MemberTag>();
                // Each tag text falls back to "" when the column is absent or no company row came
                // back, so an unknown company still yields members instead of throwing.
                string strRFC = res.Columns.Contains("RFC") && res.Rows.Count > 0 ? res.Rows[0]["RFC"].ToString() : string.Empty;
                string strAlias = res.Columns.Contains("Alias") && res.Rows.Count > 0 ? res.Rows[0]["Alias"].ToString() : string.Empty;
                MemberTag mtRFC = new MemberTag()
                {
                    type = MemberTagType.RFC,
                    text = strRFC
                };
                lmt.Add(mtRFC);

                MemberTag mtName = new MemberTag()
                {
                    type = MemberTagType.Name,
                    text = strAlias
                };
                // The RFC tag is always added, even when empty, but the name tag only when Alias
                // is non-empty. MemberTags therefore has one or two entries; an empty Alias leaves
                // only the RFC tag.
                if (!strAlias.Equals(String.Empty))
                    lmt.Add(mtName);

                //Add the accesses to retValue
                foreach (DataRow dr in dtResAccesses.Rows)
                {
                    // Convert.ToBoolean accepts bit values and "True"/"False" text but throws on a
                    // database null. ToArray runs per member, so each member gets its own array
                    // holding the same tag objects.
                    IndexSecurityMember ism = new IndexSecurityMember()
                    {
                        index = this._guidCompany,
                        application = (ApplicationType)Enum.Parse(typeof(ApplicationType), dr["ApplicationType"].ToString()),
                        read = Convert.ToBoolean(dr["Read"]),
                        write = Convert.ToBoolean(dr["Write"]),
                        member = new Member()
                        {
                            guid = dr["GuidOwner"].ToString(),
                            type = (MemberType)Enum.Parse(typeof(MemberType), dr["MemberType"].ToString()),
                            MemberTags = lmt.ToArray()
                        }
                    };
                    retValue.Add(ism);
                }
            }
            return retValue;
        }
    }
}
