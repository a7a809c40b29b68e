/*
 * Builds a StorageBaseEntities.Index for one company from directory stored procedures whose names
 * come from app settings. GetResult branches on the argument's runtime type name. An
 * IndexInfoParameter loads the company row, then its owners as security members, then, if
 * requested, a document count. A plain string fills only the name and an empty metadata object.
 * All queries go through one data context whose GuidEmpresa is set from the constructor argument.
 * An unhandled argument type or a company with no rows gives an Index with default values, and
 * GetResults returns an empty list.
 */
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using StorageBaseEntities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace SQLStorage.Repository.Index
{
    public class IndexRepository : DigitalStorageRepository.Index.IndexRepository
    {
        string jsonConfig;
        SQLStorage.Repository.SQLQM.DataContext _dataContext;

        /// <summary>
        /// GuidEmpresa defaults to "" and is placed on the data context before any query runs.
        /// </summary>
        public IndexRepository(string GuidEmpresa = "")
        {
            jsonConfig = string.Empty;
            _dataContext = new Repository.SQLQM.DataContext(); 
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override StorageBaseEntities.Index GetResult<TParameter>(TParameter parametros)
        {
            StorageBaseEntities.Index result = new StorageBaseEntities.Index();
            string typeofParameter = parametros.GetType().ToString();

            switch (typeofParameter)
            {
                #region caso 1
                case "DigitalStorageRepository.Parameters.Index.IndexInfoParameter":
                    {
                        DataTable Docs = new DataTable();
                        DataTable rs = new DataTable();
                        List<IDataParameter> parameters = new List<IDataParameter>();

                        IndexInfoParameter param = parametros as IndexInfoParameter;
                        // The three procedure names are read from appSettings; a missing key gives
                        // null here instead of throwing.
                        string spName = ConfigurationManager.AppSettings["AllCompanyInfo"];
                        string spNameDocs = ConfigurationManager.AppSettings["IndexInfoDocuments"];
                        string spNameOwners = ConfigurationManager.AppSettings["GetOwnersByCompany"];

                        // An empty Index is passed as a null value instead of ""; the (object)
                        // cast lets the conditional combine null with a string. Only the first
                        // returned row is used.
                        parameters.Add(new SqlParameter("@pGuid", param.Index == "" ? (object)null : param.Index));

                        rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");
                        if (rs.Rows.Count > 0)
                        {
                            DataRow row = rs.Rows[0];

                            result.metadata = new IndexMetadata();
                            result.name = row["GuidCompany"].ToString();

                            //Obtiene owner's
                            List<IDataParameter> parameters2 = new List<IDataParameter>();
                            // Owners are looked up by the first row's GuidCompany, and every
                            // resulting security member carries that value as its index.
                            parameters2.Add(new SqlParameter("@GuidCompany", result.name));
                            DataTable rsOwners = _dataContext.ExecuteStoredProcWithResults(spNameOwners, parameters2, "DB_Directory");

                            result.securityMembers = new List<IndexSecurityMember>();

                            IndexSecurityMember Ise;
                            foreach (DataRow Row in rsOwners.Rows)
                            {
                                Ise = new IndexSecurityMember();

                                Ise.index = result.name;
                                // Enum.Parse accepts a member name or numeric text and throws on
                                // anything else, which aborts the whole call.
                                Ise.application = (ApplicationType)Enum.Parse(typeof(ApplicationType), Row["ApplicationType"].ToString());

                                Ise.member = new Member();
                                Ise.member.guid = Row["GuidOwner"].ToString();
                                Ise.member.type = (MemberType)Enum.Parse(typeof(MemberType), Row["MemberType"].ToString());
                                var mtName = new MemberTag();
                                var mtRFC = new MemberTag();
                                mtName.type = MemberTagType.Name;
                                // Both tag texts come from the company row, not the owner row, so
                                // every member gets the same Alias and RFC.
                                mtName.text = row["Alias"].ToString();
                                mtRFC.type = MemberTagType.RFC;
                                mtRFC.text = row["RFC"].ToString();

                                // The array always has two entries: index 0 is the name tag and
                                // index 1 the RFC tag.
                                Ise.member.MemberTags = new MemberTag[2];
                                Ise.member.MemberTags[0] = mtName;
                                Ise.member.MemberTags[1] = mtRFC;
                                // Only the exact text "1" gives true; any other text, including an
                                // empty cell, gives false.
                                Ise.read = Row["Read"].ToString() == "1" ? true : false;
                                Ise.write = Row["Write"].ToString() == "1" ? true : false;

                                result.securityMembers.Add(Ise);
                            }

                            // Accessibility is parsed like the owner enums and throws on text that
                            // matches no AccessibilityType name or number.
                            result.metadata.accessibility = (AccessibilityType)Enum.Parse(typeof(AccessibilityType), row["Accesibility"].ToString());
                            result.metadata.guid = row["GuidCompany"].ToString();
                            // Empty timestamps keep their default instead of being parsed, so a
                            // database null does not throw; non-empty text must parse, or
                            // DateTime.Parse throws.
                            if (row["Syncronized"].ToString() != string.Empty)
                            {
                                result.metadata.synchronized = DateTime.Parse(row["Syncronized"].ToString());
                            }
                            result.metadata.version = row["Version"].ToString();
                            if (row["TimeStamp"].ToString() != string.Empty)
                            {
                                result.metadata.timeStamp = DateTime.Parse(row["TimeStamp"].ToString());
                            }
                            result.metadata.alias = row["Alias"].ToString();

                            //Obtiene la cantidad de Documentos por empresa
                            if (param.IncludeDocs)
                            {
                                // The document count is fetched only when IncludeDocs is set;
                                // otherwise numDocs keeps its default.
                                List<IDataParameter> parameters3 = new List<IDataParameter>();

                                parameters3.Add(new SqlParameter("@GuidCompany", result.metadata.guid));
                                DataTable rsDocs = _dataContext.ExecuteStoredProcWithResults(spNameDocs, parameters3, "DB_Directory");

                                if (rsDocs.Rows.Count > 0)
                                {
                                    // Unlike TryParse, int.Parse throws if DOCUMENT_CONTENT is
                                    // empty or not an integer.
                                    result.numDocs = int.Parse(rsDocs.Rows[0]["DOCUMENT_CONTENT"].ToString());
                                }
                            }
                        }

                    } 
                    break;
                #endregion
                #region caso 2
                // A string argument is the company GUID; this path fills only name and an empty
                // metadata object, and loads neither owners nor documents.
                case "System.String":
            {
                DataTable rs = new DataTable();
                List<IDataParameter> parameters = new List<IDataParameter>();
                string guidEmpresa = parametros as string;
                string spName = ConfigurationManager.AppSettings["AllCompanyInfo"];

                parameters.Add(new SqlParameter("@pGuid", guidEmpresa == "" ? (object)null : guidEmpresa));
                // This branch always sends @ExistData as 1 in addition to @pGuid, which the
                // IndexInfoParameter branch does not.
                parameters.Add(new SqlParameter("@ExistData ", 1));
                rs = _dataContext.ExecuteStoredProcWithResults(spName, parameters, "DB_Directory");

                if (rs.Rows.Count > 0)
                {
                    DataRow row = rs.Rows[0];
                    result.name = row["GuidCompany"].ToString();
                    result.metadata = new IndexMetadata();
                }
            }
            break;
            #endregion
        }
            return result;
        }

        /// <summary>
        /// Returns an empty list for every argument.
        /// </summary>
        public override IEnumerable<StorageBaseEntities.Index> GetResults<TParameter>(TParameter parametros)
        {
            List<StorageBaseEntities.Index> result = new List<StorageBaseEntities.Index>();
            string typeofParameter = parametros.GetType().ToString();

            return result;
        }
    }
}
