/*
 * Two writers of document metadata that both call the stored procedure named by the
 * Document.Update setting with the document Guid and the fields to change. UpdNomAditionalMetadata
 * sends payroll period fields taken from an AdditionalNominasWDocGuid. UpdMetadataRepository maps
 * a MetadataAppType to one procedure parameter name and sends the parameter's Value under it. Both
 * dispatch on the argument's full runtime type name, do nothing for other types, return an empty
 * string, and throw NotImplementedException from GetResults.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DigitalStorageRepository.Parameters.Metadata;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Metadata
{
    public class UpdNomAditionalMetadata : DigitalStorageRepository.Metadata.MetadaRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;

        /// <summary>
        /// The company Guid given here is set on the DataContext that runs the update.
        /// </summary>
        public UpdNomAditionalMetadata(string GuidEmpresa = "")
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override string GetResult<TParameter>(TParameter parametros)
        {
            string resultado = string.Empty;

            var type = parametros.GetType().ToString();

            // Only an argument whose runtime type is exactly AdditionalNominasWDocGuid triggers
            // the update. Anything else returns the empty string without touching the database.
            if (type == "DSLCommon.AdditionalNominasWDocGuid")
            {
                var metaParameters = parametros as DSLCommon.AdditionalNominasWDocGuid;

                var spName = ConfigurationManager.AppSettings["Document.Update"];

                var _params = new List<IDataParameter>();
                
                // All six values are sent as given, and SqlParameter infers each database type
                // from the value. The names must match the parameters of the Document.Update
                // procedure.
                _params.Add(new SqlParameter("@GuidDocument", metaParameters.GuidDocument));
                _params.Add(new SqlParameter("@StartPeriodDate", metaParameters.StartPeriodDate));
                _params.Add(new SqlParameter("@EndPeriodDate", metaParameters.EndPeriodDate));
                _params.Add(new SqlParameter("@Period", metaParameters.Period));
                _params.Add(new SqlParameter("@Year", metaParameters.Year));
                _params.Add(new SqlParameter("@TotalPayRoll", metaParameters.TotalPayroll));

                _dataContext.ExecuteStoredProc(spName, _params, "");
            }

            return resultado;
        }

        public override IEnumerable<string> GetResults<TParameter>(TParameter parametros)
        {
            throw new NotImplementedException();
        }
    }

    public class UpdMetadataRepository : DigitalStorageRepository.Metadata.MetadaRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;

        /// <summary>
        /// The company Guid given here is set on the DataContext that runs the update.
        /// </summary>
        public UpdMetadataRepository(string GuidEmpresa = "")
        {
            _dataContext = new DataContext();
            _dataContext.GuidEmpresa = GuidEmpresa;
        }

        public override string GetResult<TParameter>(TParameter parametros)
        {
            string resultado = string.Empty;

            var type = parametros.GetType().ToString();

            if (type == "DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter")
            {
                var metaParameters = parametros as DigitalStorageRepository.Parameters.Metadata.MetadataAppParameter;


                string Atributo = string.Empty;
                // Each name here is a procedure parameter name without the @. Status maps to
                // MetadataEstatusApp, while the reader in MetadaRepository reads Status.
                switch (metaParameters.MetadataType)
                {
                    case MetadataAppType.Status:
                        Atributo = @"MetadataEstatusApp";
                        break;

                    case MetadataAppType.Reference:
                        Atributo = @"ReferenceApp";
                        break;

                    case MetadataAppType.Notes:
                        Atributo = @"NotesApp";
                        break;

                    case MetadataAppType.UserResponsible:
                        Atributo = @"UserResponsibleApp";
                        break;

                    case MetadataAppType.NoPaymentStatus:
                        Atributo = @"NoPaymentStatusapp";
                        break;

                    case MetadataAppType.Before:
                        Atributo = @"";
                        break;

                    case MetadataAppType.DateExpiration:
                        Atributo = "SourceFile";
                        break;

                    case MetadataAppType.DateFrom:
                        Atributo = @"";
                        break;

                    case MetadataAppType.DateTo:
                        Atributo = @"";
                        break;

                    case MetadataAppType.Process:
                        Atributo = @"ProcessApp";
                        break;

                    case MetadataAppType.After:
                        Atributo = @"";
                        break;

                    case MetadataAppType.DeclaracionInformativa:
                        Atributo = @"";
                        break;

                    default:
                        break;

                }

                // This is the same procedure UpdNomAditionalMetadata calls. Each call here sends
                // only the Guid and at most one field.
                var spName = ConfigurationManager.AppSettings["Document.Update"];

                var _params = new List<IDataParameter>();

                
                _params.Add(new SqlParameter("@GuidDocument", metaParameters.GuidDocument));

                // A null or empty Value becomes a single space. The assignment also changes the
                // caller's parameter object.
                if (string.IsNullOrEmpty(metaParameters.Value))
                    metaParameters.Value = " ";

                // Types mapped to an empty name, such as Before, DateFrom, DateTo, After,
                // DeclaracionInformativa or any unmapped type, send only @GuidDocument. For
                // example, Notes with Value hi sends @GuidDocument and @NotesApp = hi.
                if (Atributo != string.Empty)
                    _params.Add(new SqlParameter("@" + Atributo, string.Format("{0}", metaParameters.Value)));


                _dataContext.ExecuteStoredProc(spName, _params, "");
            }

            return resultado;
        }

        public override IEnumerable<string> GetResults<TParameter>(TParameter parametros)
        {
            throw new NotImplementedException();
        }
    }
}
