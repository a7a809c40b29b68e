/*
 * Builds an IndexInfo that lists company indexes read from the directory database. GetResult
 * dispatches on the runtime type name of its argument. An IndexInfoParameter selects companies
 * through the AllCompanyInfo procedure, filtered by its Index Guid. A Boolean reads every row that
 * spGetDD_semaphore returns. Both paths then, for each company row, load owners through
 * GetOwnersByCompany, copy metadata from the row and optionally read a document count through
 * IndexInfoDocuments. All queries go to DB_Directory through one DataContext holding the
 * constructor's company Guid, and GetResults returns an empty list.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DigitalStorageRepository.Index;
using DigitalStorageRepository.Parameters.Index;
using DSLCommon;
using SaciReferences;
using StorageBaseEntities;
using SQLStorage.Repository.SQLQM;

#endregion

namespace SQLStorage.Repository.Index
{
    public class IndexInfoRepository : DigitalStorageRepository.Index.IndexInfoRepository
    {
        #region Fields

        private string jsonConfig;
        private DataContext _dataContext;

        #endregion Fields

        #region Constructors

        public IndexInfoRepository(string GuidEmpresa = "")
        {
            jsonConfig = string.Empty;

            _dataContext = new DataContext
            {
                GuidEmpresa = GuidEmpresa
            };
        }

        #endregion Constructors

        #region Methods

        public override IndexInfo GetResult<TParameter>(TParameter parametros)
        {
            var resultado = new IndexInfo();
            // The list is created before dispatch, so callers get an empty list rather than null
            // when the argument matches no case or no company rows come back.
            resultado.ListIndexDirectory = new List<StorageBaseEntities.Index>();


            var parameterType = parametros.GetType().ToString();
            

            switch (parameterType)
            {
                // Matching is on the exact full type name, so a subclass of IndexInfoParameter
                // falls through every case and yields the empty list.
                case "DigitalStorageRepository.Parameters.Index.IndexInfoParameter":

                    DataTable dtAllComp = new DataTable();
                    DataTable dtComp = new DataTable();
                    var _params = new List<IDataParameter>();
                    var param = parametros as IndexInfoParameter;
                    // The three procedure names are read from app settings on every call, so a
                    // missing key surfaces only when that procedure is executed.
                    var strAllCompanies = ConfigurationManager.AppSettings["AllCompanyInfo"];
                    var strIndexInfo = ConfigurationManager.AppSettings["IndexInfoDocuments"];
                    var strGetOwnersByComp = ConfigurationManager.AppSettings["GetOwnersByCompany"];
                    // An empty Index is sent as a null value instead of an empty string, and
                    // ADO.NET then treats the parameter as not supplied. Any other text is passed
                    // through as the Guid filter.
                    _params.Add(new SqlParameter("@pGuid", param.Index == "" ? (object)null : param.Index));
                    dtAllComp = _dataContext.ExecuteStoredProcWithResults(strAllCompanies, _params, "DB_Directory");

                    if (dtAllComp.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtAllComp.Rows)
                        {
                            // Each company is mapped inside its own try. A row that fails, for
                            // example on an unknown enum name, an unparsable date or a non-numeric
                            // count, is left out of the list, and the loop goes on with the next
                            // company.
                            try
                            {
                                var val = new StorageBaseEntities.Index { metadata = new IndexMetadata() };

                                // name is set to the company Guid first because it is both the key
                                // of the owners query and the index of every security member. It
                                // is assigned again from metadata.guid below, which reads the same
                                // column.
                                val.name = row["GuidCompany"].ToString();

                                List<IDataParameter> _paramsOwners = new List<IDataParameter>();
                                _paramsOwners.Add(new SqlParameter("@GuidCompany", val.name));

                                // One owners query runs per company row, so N companies cost N
                                // extra round trips, plus N more when document counts are
                                // requested.
                                var dtOwners = _dataContext.ExecuteStoredProcWithResults(strGetOwnersByComp, _paramsOwners, "DB_Directory");

                                val.securityMembers = new List<IndexSecurityMember>();

                                foreach (DataRow rowItem in dtOwners.Rows)
                                {
                                    // Every owner becomes a member of type company whose RFC and
                                    // Name tags come from the company row, not the owner row; only
                                    // guid is taken from the owner row. Read and Write are true
                                    // only when their text is exactly 1, so 0, True or 2 all give
                                    // false. ApplicationType must hold an enum member name or
                                    // number, or Enum.Parse throws and the whole company is
                                    // skipped.
                                    var ism = new IndexSecurityMember
                                    {
                                        index = val.name,
                                        application = (ApplicationType)Enum.Parse(typeof(ApplicationType), rowItem["ApplicationType"].ToString()),
                                        read = rowItem["Read"].ToString() == "1" ? true : false,
                                        write = rowItem["Write"].ToString() == "1" ? true : false,
                                        member = new Member
                                        {
                                            type = MemberType.company,
                                            MemberTags = new MemberTag[]
                                            {
                                                new MemberTag
                                                {
                                                    type = MemberTagType.RFC,
                                                    text = row["RFC"].ToString()
                                                },
                                                new MemberTag
                                                {
                                                    type = MemberTagType.Name,
                                                    text = row["NombreEmpresa"].ToString()
                                                }
                                            },
                                            guid = rowItem["GuidOwner"].ToString()
                                        }
                                    };

                                    val.securityMembers.Add(ism);
                                }

                                var accesibilidad = row["Accesibility"].ToString();

                                // Enum.Parse here is case-sensitive, so the Accesibility text must
                                // match an AccessibilityType name or number exactly, or the
                                // company is dropped by the catch below.
                                val.metadata.accessibility = (AccessibilityType)Enum.Parse(typeof(AccessibilityType),
                                    row["Accesibility"].ToString());
                                val.metadata.guid = row["GuidCompany"].ToString();
                                // Syncronized and TimeStamp are optional. Empty text, which a
                                // DBNull value also gives through ToString, leaves the field at
                                // its default. Any other text must parse as a date under the
                                // current culture.
                                if (row["Syncronized"].ToString() != string.Empty)
                                    val.metadata.synchronized = DateTime.Parse(row["Syncronized"].ToString());
                                val.metadata.version = row["Version"].ToString();
                                if (row["TimeStamp"].ToString() != string.Empty) val.metadata.timeStamp = DateTime.Parse(row["TimeStamp"].ToString());
                                val.metadata.alias = row["Alias"].ToString();
                                // The flat fields of the index copy the metadata so both views
                                // hold the same values, and name ends up as metadata.guid.
                                val.accessibility = val.metadata.accessibility.ToString();
                                val.alias = val.metadata.alias;
                                val.name = val.metadata.guid;

                                // Document counts are fetched only when IncludeDocs is set. When
                                // the procedure returns no rows, numDocs keeps its default.
                                if (param.IncludeDocs)
                                {
                                    _paramsOwners = new List<IDataParameter>();
                                    _paramsOwners.Add(new SqlParameter("@GuidCompany", val.metadata.guid));

                                    dtComp = _dataContext.ExecuteStoredProcWithResults(strIndexInfo, _paramsOwners, "DB_Directory");

                                    if (dtComp.Rows.Count > 0)
                                    {
                                        // Only DOCUMENT_CONTENT of the first returned row is used,
                                        // and it is parsed with int.Parse, so a non-numeric or
                                        // empty value drops the company.
                                        val.numDocs = int.Parse(dtComp.Rows[0]["DOCUMENT_CONTENT"].ToString());
                                    }
                                }

                                resultado.ListIndexDirectory.Add(val);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }

                    break;

                case "bool":
                // A Boolean argument selects this path. Its value only decides whether document
                // counts are read, and plays the part IncludeDocs has in the path above.
                case "System.Boolean":

                    DataTable dtComp2 = new DataTable();
                    DataTable dtComp3 = new DataTable();
                    var _params2 = new List<IDataParameter>();
                    // The cast through object unboxes the generic argument; the type-name check
                    // above guarantees it holds a Boolean.
                    var param2 = (Boolean)(object)parametros;
                    // This procedure name is fixed in code and called with no parameters, so the
                    // path covers every row it returns rather than a single company Guid.
                    var spName2 = "spGetDD_semaphore";
                    var strIndexInfo2 = ConfigurationManager.AppSettings["IndexInfoDocuments"];
                    var strGetOwnersByComp2 = ConfigurationManager.AppSettings["GetOwnersByCompany"];

                    dtComp2 = _dataContext.ExecuteStoredProcWithResults(spName2, _params2, "DB_Directory");

                    if (dtComp2.Rows.Count > 0)
                    {
                        foreach (DataRow rowComp2 in dtComp2.Rows)
                        {
                            try
                            {
                                // The per-company mapping is the same as in the IndexInfoParameter
                                // path: owners, then metadata, then the optional count. The flat
                                // fields are copied after the count instead of before it, which
                                // does not change the result, because neither step reads what the
                                // other writes.
                                var val = new StorageBaseEntities.Index { metadata = new IndexMetadata() };

                                val.name = rowComp2["GuidCompany"].ToString();

                                List<IDataParameter> _paramsOwners2 = new List<IDataParameter>();
                                _paramsOwners2.Add(new SqlParameter("@GuidCompany", val.name));

                                var dtOwners2 = _dataContext.ExecuteStoredProcWithResults(strGetOwnersByComp2, _paramsOwners2, "DB_Directory");

                                val.securityMembers = new List<IndexSecurityMember>();

                                foreach (DataRow rowItem in dtOwners2.Rows)
                                {
                                    var ism = new IndexSecurityMember
                                    {
                                        index = val.name,
                                        application = (ApplicationType)Enum.Parse(typeof(ApplicationType), rowItem["ApplicationType"].ToString()),
                                        read = rowItem["Read"].ToString() == "1" ? true : false,
                                        write = rowItem["Write"].ToString() == "1" ? true : false,
                                        member = new Member
                                        {
                                            type = MemberType.company,
                                            MemberTags = new MemberTag[]
                                            {
                                                new MemberTag
                                                {
                                                    type = MemberTagType.RFC,
                                                    text = rowComp2["RFC"].ToString()
                                                },
                                                new MemberTag
                                                {
                                                    type = MemberTagType.Name,
                                                    text = rowComp2["NombreEmpresa"].ToString()
                                                }
                                            },
                                            guid = rowItem["GuidOwner"].ToString()
                                        }
                                    };

                                    val.securityMembers.Add(ism);
                                }

                                rowComp2["Accesibility"].ToString();

                                val.metadata.accessibility = (AccessibilityType)Enum.Parse(typeof(AccessibilityType),
                                    rowComp2["Accesibility"].ToString());
                                val.metadata.guid = rowComp2["GuidCompany"].ToString();
                                if (rowComp2["Syncronized"].ToString() != string.Empty)
                                    val.metadata.synchronized = DateTime.Parse(rowComp2["Syncronized"].ToString());
                                val.metadata.version = rowComp2["Version"].ToString();
                                if (rowComp2["TimeStamp"].ToString() != string.Empty) val.metadata.timeStamp = DateTime.Parse(rowComp2["TimeStamp"].ToString());
                                val.metadata.alias = rowComp2["Alias"].ToString();

                                if (param2)
                                {
                                    _paramsOwners2 = new List<IDataParameter>();
                                    _paramsOwners2.Add(new SqlParameter("@GuidCompany", val.metadata.guid));

                                    // Counts are read per company with its Guid, and only the
                                    // first row's DOCUMENT_CONTENT is parsed. With no rows numDocs
                                    // stays at its default.
                                    dtComp3 = _dataContext.ExecuteStoredProcWithResults(strIndexInfo2, _paramsOwners2, "DB_Directory");

                                    if (dtComp3.Rows.Count > 0)
                                    {
                                        val.numDocs = int.Parse(dtComp3.Rows[0]["DOCUMENT_CONTENT"].ToString());
                                    }
                                }

                                val.accessibility = val.metadata.accessibility.ToString();
                                val.alias = val.metadata.alias;
                                val.name = val.metadata.guid;

                                // Only companies whose whole mapping succeeded reach the list. A
                                // failure anywhere above skips the Add through the empty catch.
                                resultado.ListIndexDirectory.Add(val);
                            }
                            catch { }
                        }
                    }
                    break;
            }

            return resultado;
        }

        /// <summary>
        /// Queries nothing and returns an empty list for any argument.
        /// </summary>
        public override IEnumerable<IndexInfo> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<IndexInfo> resultados = new List<IndexInfo>();

            var parameterType = parametros.GetType().ToString();

            return resultados;
        }

        #endregion Methods
    }
}
