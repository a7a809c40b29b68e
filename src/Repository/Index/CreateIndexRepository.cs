/*
 * Sets up storage for a company. GetResult dispatches on the runtime type name of its argument. A
 * CreateIndexParameter registers index metadata. A plain string company Guid checks whether that
 * company's databases exist and, when none are reported, builds four of them from templates.
 * tablesConstruction creates each database by reading the server and login from app settings and
 * handing a template name to ScriptApplier. GetResult always returns a new empty EmptyParameter,
 * and GetResults returns an empty list.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DigitalStorageRepository.Parameters.Index;
using DSLCommon;
using DigitalStorageRepository.Index;
using ScriptApplier;
using SQLStorage.Repository.SQLQM;

#endregion

namespace SQLStorage.Repository.Index
{
    public class CreateIndexRepository : DigitalStorageRepository.Index.CreateIndexRepository
    {
        #region Fields

        private string jsonConfig;
        private DataContext _dataContext;

        #endregion Fields

        #region Constructors

        public CreateIndexRepository(string GuidEmpresa = "")
        {
            jsonConfig = string.Empty;
            _dataContext = new DataContext
            {
                GuidEmpresa = GuidEmpresa
            };
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Dispatch compares the full type name, so a subclass of CreateIndexParameter matches
        /// neither case and nothing runs. The method still returns an empty EmptyParameter.
        /// </summary>
        public override EmptyParameter GetResult<TParameter>(TParameter parametros)
        {
            var resultado = new EmptyParameter();
            var spName = string.Empty;
            var createIndex = parametros as CreateIndexParameter;
            var _params = new List<IDataParameter>();
            var parameterType = parametros.GetType().ToString();

            switch (parameterType)
            {
                case "DigitalStorageRepository.Parameters.Index.CreateIndexParameter":

                    spName = ConfigurationManager.AppSettings["IndexMetadata.Ins"];
                    _params.Add(new SqlParameter("@GuidCompany", createIndex.Guid));
                    // This runs against DB_Directory, not the company's own database. The Guid
                    // comes from the parameter, not from the GuidEmpresa given to the constructor.
                    _dataContext.ExecuteStoredProc(spName, _params, "DB_Directory");

                    break;

                case "System.String":

                    int existsDatabases = 0;

                    try
                    {
                        spName = ConfigurationManager.AppSettings["ValidateDatabases"];
                        _params.Add(new SqlParameter("@GuidCompany", parametros.ToString()));
                        _params.Add(new SqlParameter("@ValidateDB", 1));
                        // The second column of each returned row is cast to int and summed. A
                        // total of 0 means no database was reported: rows holding 0 and 0 give 0
                        // and trigger creation, while 0 and 1 give 1 and skip it.
                        var queryResult = _dataContext.ExecuteStoredProcWithResults(spName, _params, "DB_Directory");

                        foreach (DataRow item in queryResult.Rows)
                        {
                            existsDatabases += (int)item.ItemArray[1];
                        }
                    }
                    catch { throw; }

                    // Either all four databases are built or none are: a metadata and a content
                    // store for document and for other, named from the Guid. For example, Guid abc
                    // gives document_abc_metadata, document_abc_content, other_abc_metadata and
                    // other_abc_content. The metadata stores use the DocumentMetadata template and
                    // the content stores use Content.
                    if (existsDatabases == 0)
                    {
                        string guidComp = parametros as string;
                        tablesConstruction($"document_{guidComp}_metadata", "DocumentMetadata");
                        tablesConstruction($"document_{guidComp}_content", "Content");
                        tablesConstruction($"other_{guidComp}_metadata", "DocumentMetadata");
                        tablesConstruction($"other_{guidComp}_content", "Content");
                    }

                    break;
            }

            return resultado;
        }

        /// <summary>
        /// Queries nothing and returns an empty list for any argument.
        /// </summary>
        public override IEnumerable<EmptyParameter> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<EmptyParameter> resultados = new List<EmptyParameter>();

            var parameterType = parametros.GetType().ToString();

            return resultados;
        }

        /// <summary>
        /// Server name, user and password are stored encoded in app settings and decoded by
        /// Util.DecodeValue before use. A new ScriptApplier is built for each database, so each one
        /// targets its own database by name.
        /// </summary>
        private void tablesConstruction(string dataBase, string Template)
        {
            var punto_de_acceso = Util.DecodeValue(ConfigurationManager.AppSettings["DBServerName"]);
            var usuario = Util.DecodeValue(ConfigurationManager.AppSettings["DBUserName"]);
            var password = Util.DecodeValue(ConfigurationManager.AppSettings["DBPassword"]);

            ScriptApplier.ScriptApplier sca = new ScriptApplier.ScriptApplier(punto_de_acceso, usuario, password, dataBase);
            sca.ApplySqlScript(Template, dataBase);
        }
        #endregion Methods
    }
}
