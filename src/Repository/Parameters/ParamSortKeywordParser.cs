/*
 * Turns a sort field name and a direction flag into a SORT fragment meant to be appended to
 * condition text. Parse maps the field name to its storage column through a fixed alias list and
 * passes unknown names through unchanged. EscapeValue escapes the name before it is placed between
 * single quotes.
 */
using Newtonsoft.Json;

namespace SQLStorage.Repository.Parameters
{
    public class ParamSortKeywordParser
    {
        /// <summary>
        /// Returns value escaped for a single-quoted literal. JsonConvert.ToString wraps it in
        /// single quotes with any embedded quote or backslash escaped, and the outer two characters
        /// are then dropped, so O'Neil becomes O\'Neil.
        /// </summary>
        private static string EscapeValue(string value)
        {
            string quoted = JsonConvert.ToString(value, '\'');
            return quoted.Substring(1, quoted.Length - 2);
        }
        /// <summary>
        /// Returns an empty string for a null or empty sortKeyword. Otherwise it returns a fragment
        /// that starts with a comma, so it can follow existing content directly. Reverse order is
        /// marked by a colon after the column name: fecha with sortReverse true gives
        /// ,'SORT':{'A':['Fecha:']}.
        /// </summary>
        public string Parse(string sortKeyword, bool sortReverse)
        {
            string result = string.Empty;
            if (sortKeyword != null && sortKeyword != string.Empty)
            {
                string fieldName = string.Empty;

                // Both spellings of the receptor and emitter fields map to one column, and
                // timeStamp maps to TimeStamp. Matching is case-sensitive, so Fecha with a capital
                // F falls to the default.
                switch (sortKeyword)
                {
                    case "fecha":

                        fieldName = "Fecha";
                        break;

                    case "serie":

                        fieldName = "Serie";
                        break;

                    case "folio":

                        fieldName = "Folio";
                        break;

                    case "emisor rfc":

                        fieldName = "RFCEmisor";
                        break;

                    case "emisor nombre":

                        fieldName = "NombreEmisor";
                        break;

                    case "timeStamp":

                        fieldName = "TimeStamp";
                        break;

                    case "total":

                        fieldName = "Total";
                        break;

                    case "usuarioresponsable":

                        fieldName = "UserResponsibleApp";
                        break;

                    case "proceso":

                        fieldName = "ProcessApp";
                        break;

                    case "referencia":

                        fieldName = "ReferenceApp";
                        break;

                    case "observaciones":

                        fieldName = "NotesApp";
                        break;

                    case "uuid":

                        fieldName = "UUID";
                        break;

                    case "appStatus":

                        fieldName = "MetadataEstatusApp";
                        break;

                    case "archivo origen":

                        fieldName = "SourceFile";
                        break;

                    case "documentType":

                        fieldName = "Type_Ext";
                        break;

                    case "numoperacion":

                        fieldName = "NumOperacionPago";
                        break;

                    case "nombreemisor":

                        fieldName = "NombreEmisor";
                        break;

                    case "rfcemisor":

                        fieldName = "RFCEmisor";
                        break;

                    case "moneda":

                        fieldName = "MonedaPago";
                        break;

                    case "formapago":

                        fieldName = "FormaPago";
                        break;

                    case "tipocambio":

                        fieldName = "TipoCambio";
                        break;

                    case "monto":

                        fieldName = "MontoPago";
                        break;

                    case "rfcemisorctaord":

                        fieldName = "RfcEmisorCtaOrdPago";
                        break;

                    case "ctaordenante":

                        fieldName = "CtaOrdenantePago";
                        break;

                    case "rfcemisorctaben":

                        fieldName = "RfcEmisorCtaBenPago";
                        break;

                    case "ctabeneficiario":

                        fieldName = "CtaBeneficiarioPago";
                        break;

                    case "rfcreceptor":
                    case "receptor rfc":

                        fieldName = "RFCReceptor";
                        break;

                    case "nombrereceptor":
                    case "receptor nombre":

                        fieldName = "NombreReceptor";
                        break;

                    case "Nom Ejercicio":

                        fieldName = "Year";
                        break;

                    case "Nom Periodo#":
                    case "Nom Periodo":

                        fieldName = "Period";
                        break;

                    case "Nom FechaInicialPago":

                        fieldName = "ComplementoNominaFechaInicialPago";
                        break;

                    case "Nom FechaFinalPago":

                        fieldName = "ComplementoNominaFechaFinalPago";
                        break;

                    case "Nom Departamento":

                        fieldName = "NominaReceptorDepartamento";
                        break;

                    case "Nom NumEmpleado":

                        fieldName = "NominaReceptorNumEmpleado";
                        break;

                    case "Nom NumSeguridadSocial":

                        fieldName = "NominaReceptorNumSeguridadSocial";
                        break;

                    case "Nom FechaPago":

                        fieldName = "ComplementoNominaFechaPago";
                        break;

                    case "Nom NetoRecibo#":
                    case "Nom NetoRecibo":

                        fieldName = "TotalPayRoll";
                        break;

                    case "estado validacion":

                        fieldName = "Validez";
                        break;

                    case "type":

                        fieldName = "Type_Ext";
                        break;

                    case "Anio":

                        fieldName = "AnioDec";
                        break;

                    case "Mes":

                        fieldName = "PeriodoDec";
                        break;

                    case "periodoDesc":

                        fieldName = "PeriodDescDeclaracion";
                        break;

                    case "noOperacion":

                        fieldName = "OperationNumDeclaracion";
                        break;

                    case "EmisionDate":

                        fieldName = "EmisionDateDec";
                        break;

                    case "Nom RegistroPatronal":

                        fieldName = "NominaEmisorRegistroPatronal";
                        break;

                    case "folioStr":

                        fieldName = "FolioRetencion";
                        break;

                    default:

                        // Unrecognised names are used as given, so a column name already in
                        // storage form, such as Total, comes out unchanged.
                        fieldName = sortKeyword;
                        break;
                }

                // For monto with sortReverse false the fragment is ,'SORT':{'A':['MontoPago']}.
                // The direction colon is added after escaping, outside the escaped name.
                result = ",'SORT':{'A':['" + EscapeValue(fieldName) + ((sortReverse) ? ":" : "") + "']}";
            }
            return result;
        }
    }
}
