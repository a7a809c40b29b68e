/*
 * Converts a search keyword string into a comma-separated list of condition objects written as
 * single-quoted JSON-like text, each with a column 'C', a value list 'V', an operator code 'O' and
 * sometimes a flag 'I'. Parse first looks for a few fixed combinations of filters, emits preset
 * conditions for the first combination found and cuts those filters out of the keyword. It then
 * scans the remaining double-quoted field:value tokens with a regular expression and maps each
 * known field to a column. Date ranges go through formatDateFieldValues and other values through
 * EscapeValue before concatenation. parserField is an independent field-to-column lookup, and the
 * class keeps no state between calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SQLStorage.Repository.Parameters
{
    public class ParamKeywordParser
    {
        /// <summary>
        /// Returns the condition text for one keyword. Presets from the combination branches come
        /// first, each already ending in a comma, followed by the generic conditions joined with
        /// commas. For example, for serie:A1* wrapped in double quotes the regex yields that whole
        /// quoted token, the key becomes serie, the value A1*" loses its last two characters, and
        /// the result is {'C':'Serie','V':['A1'],'O':1}.
        /// </summary>
        public string Parse(string keyword)
        {
            string metadata = string.Empty;
            // Keeps the input as received, because the combination branches below rewrite keyword
            // and the no-match fallback at the end must split the original text.
            string sourceKeyword = keyword;

            // Only the first branch of this chain whose substrings are all present runs, so its
            // presets are the only ones emitted. If a keyword matches this branch and also holds
            // type:Other, that text stays in the keyword and the generic type case later turns it
            // into a Type_Ext condition.
            if (keyword.Contains("appStatus:Recibido") && keyword.Contains("ClaveDescripcion:NOT [0 TO z{]*") && keyword.Contains("formadepagop:NOT [0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                // Preset conditions are built as text fragments that each end in a comma, so the
                // generic conditions joined at the end can follow them directly.
                sb.Append("{'C':'Type_Otro','V':['CFDI', 'CFD'],'O':3},");
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0},");
                // String.Replace removes every occurrence of each handled filter. Only the empty
                // pair of double quotes that surrounded it is left, and that pair is dropped
                // further down.
                keyword = keyword.Replace("appStatus:Recibido", "").Replace("ClaveDescripcion:NOT [0 TO z{]*", "").Replace("formadepagop:NOT [0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:NOT Recibido") && keyword.Contains("Nom NumEmpleado:NOT [0 TO z{]*") && keyword.Contains("ClaveDescripcion:NOT [0 TO z{]*") && keyword.Contains("Mes:NOT [0 TO z{]*") && keyword.Contains("formadepagop:NOT [0 TO z{]*"))
            {
                // All five filters must be present here. A keyword with only some of them falls
                // through to the narrower NOT Recibido branches below.
                StringBuilder sb = new StringBuilder();
                sb.Append("{'C':'Type_Otro','V':['CFDI', 'CFD'],'O':3},");
                // Same column and value as the Recibido branch, but with 'I':1 because the keyword
                // asked for NOT Recibido. The later NOT Recibido branches that emit a status
                // condition set the flag the same way.
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0,'I':1},");
                keyword = keyword.Replace("appStatus:NOT Recibido", "").Replace("Nom NumEmpleado:NOT [0 TO z{]*", "").Replace("ClaveDescripcion:NOT [0 TO z{]*", "").Replace("Mes:NOT [0 TO z{]*", "").Replace("formadepagop:NOT [0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:NOT Recibido") && keyword.Contains("Nom NumEmpleado:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                // Here the status filter is removed without producing any status condition; only
                // the Nomina type condition is emitted.
                sb.Append("{'C':'Type_Otro','V':['Nomina'],'O':0},");
                keyword = keyword.Replace("appStatus:NOT Recibido", "").Replace("Nom NumEmpleado:[0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if(keyword.Contains("appStatus:Recibido") && keyword.Contains("ClaveDescripcion:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                // This branch and the next one also rename generic field names to their retention
                // counterparts, so the remaining tokens reach the retention cases of the switch
                // below.
                sb.Append("{'C':'Type_Otro','V':['Retenciones'],'O':0},");
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0},");
                keyword = keyword.Replace("appStatus:Recibido", "").Replace("ClaveDescripcion:[0 TO z{]*", "");
                // Replace is a plain, case-sensitive substring swap. Every fecha, even inside a
                // value, becomes FechaExpRet, which the date case then handles. Nom FechaPago is
                // untouched because its F is upper case. The ClaveDescripcion:[0 TO z{]* filter
                // was already removed, so only other ClaveDescripcion tokens are renamed to
                // CveRetDesc.
                keyword = keyword.Replace("fecha", "FechaExpRet").Replace("folioStr", "FolioRetencion");
                keyword = keyword.Replace("receptor rfc", "RFCReceptorRet").Replace("receptor nombre", "NomDenRazSocRRet");
                keyword = keyword.Replace("uuid", "UUIDRetenciones").Replace("ClaveDescripcion", "CveRetDesc");
                keyword = keyword.Replace("total#", "MontoTotRetRetencion");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:NOT Recibido") && keyword.Contains("ClaveDescripcion:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{'C':'Type_Otro','V':['Retenciones'],'O':0},");
                // Differs from the Recibido retention branch only in the 'I':1 flag on the status
                // condition; the renames that follow are identical.
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0, 'I':1},");
                keyword = keyword.Replace("appStatus:NOT Recibido", "").Replace("ClaveDescripcion:[0 TO z{]*", "");
                keyword = keyword.Replace("fecha", "FechaExpRet").Replace("folioStr", "FolioRetencion");
                keyword = keyword.Replace("receptor rfc", "RFCReceptorRet").Replace("receptor nombre", "NomDenRazSocRRet");
                keyword = keyword.Replace("uuid", "UUIDRetenciones").Replace("ClaveDescripcion", "CveRetDesc");
                keyword = keyword.Replace("total#", "MontoTotRetRetencion");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:NOT Recibido") && keyword.Contains("Mes:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0, 'I':1},");
                // PeriodoDec gets an empty value with 'I':1. The Mes case produces the same output
                // for Mes:[0 TO z{]* without NOT.
                sb.Append("{'C':'PeriodoDec','V':[''],'O':0,'I':1},");
                keyword = keyword.Replace("appStatus:NOT Recibido", "").Replace("Mes:[0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:Recibido") && keyword.Contains("formadepagop:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                // The value here is the literal text NULL rather than an empty string, and the
                // condition carries 'I':1.
                sb.Append("{'C':'ComplementoPagoFormaDePago','V':['NULL'],'O':0,'I':1},");
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0},");
                keyword = keyword.Replace("appStatus:Recibido", "").Replace("formadepagop:[0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("appStatus:NOT Recibido") && keyword.Contains("formadepagop:[0 TO z{]*"))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{'C':'ComplementoPagoFormaDePago','V':['NULL'],'O':0,'I':1},");
                sb.Append("{'C':'MetadataEstatusApp','V':['Recibido'],'O':0, 'I':1},");
                keyword = keyword.Replace("appStatus:NOT Recibido", "").Replace("formadepagop:[0 TO z{]*", "");
                metadata = sb.ToString();
            }
            else if (keyword.Contains("type:Other"))
            {
                StringBuilder sb = new StringBuilder();
                // Reached only when no combination above matched; emits the Other type preset and
                // removes the filter.
                sb.Append("{'C':'Type_Otro','V':['Other'],'O':0},");
                keyword = keyword.Replace("type:Other", "");
                metadata = sb.ToString();
            }

            #region Normal Conditions
            // Filters cut out above leave their enclosing double quotes behind as an empty pair.
            // Left in place, a leftover quote could pair with the next token's opening quote: in
            // "" "fecha:x" the regex would match the quoted space and shift every following match.
            keyword = keyword.Replace("\"\"", string.Empty);

            var _otrConditions = new List<string>();
            // Matches either a double-quoted run of non-quote characters, which is how field:value
            // tokens arrive, or a word followed by whitespace with an optional leading whitespace
            // character. Word matches contain no colon and always end in whitespace, so their keys
            // never equal a case label and they add no condition. They still count toward
            // mc.Count.
            Regex r = new Regex(@"""[^""]+""|\s?\w+?\s");

            var mc = r.Matches(keyword);

            // Each match is handled on its own, so a field given twice yields two conditions.
            foreach (var m in mc)
            {
                // A token such as uuid:ABC* in double quotes splits into "uuid and ABC*", each
                // keeping its quote. Only a[1] is read as the value, so text after a second colon
                // is not part of it.
                string[] a = m.ToString().Split(':');
                // Removing the first character drops the opening double quote, leaving uuid as the
                // key. Values keep their trailing quote, which each case trims. Most 'O':1 cases
                // remove the last two characters (wildcard and quote), and every 'O':0 case
                // removes only the quote.
                string key = a[0].Remove(0, 1);

                switch (key)
                {
                    #region Document Metadata Search
                    case "fecha":
                    case "timeStamp":
                    case "FechaExpRet":

                        string dateStr = this.formatDateFieldValues(a[1]);
                        // Date keys become the column name with the first letter upper-cased, so
                        // timeStamp gives TimeStamp and fecha gives Fecha. The value is the day
                        // range from formatDateFieldValues, emitted with 'O':2.
                        _otrConditions.Add("{'C':'" + key[0].ToString().ToUpper() + key.Remove(0, 1) + "','V':['" + dateStr + "'],'O':2}");

                        break;

                    case "EmisionDate":

                        // Emission dates use the same range conversion but always go to the
                        // EmisionDateDec column.
                        string dateStrEmisionDec = this.formatDateFieldValues(a[1]);
                        _otrConditions.Add("{'C':'EmisionDateDec','V':['" + dateStrEmisionDec + "'],'O':2}");

                        break;

                    case "receptor rfc":
                    case "rfcreceptor":

                        // For receptor rfc:ABC* in double quotes, a[1] is ABC*" and dropping two
                        // characters leaves ABC. Both key spellings produce the same RFCReceptor
                        // condition.
                        _otrConditions.Add("{'C':'RFCReceptor','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "emisor rfc":
                    case "rfcemisor":

                        _otrConditions.Add("{'C':'RFCEmisor','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "receptor nombre":
                    case "nombrereceptor":

                        _otrConditions.Add("{'C':'NombreReceptor','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "emisor nombre":
                    case "nombreemisor":

                        _otrConditions.Add("{'C':'NombreEmisor','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "referencia":

                        _otrConditions.Add("{'C':'ReferenceApp','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "observaciones":

                        _otrConditions.Add("{'C':'NotesApp','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "uuid":

                        _otrConditions.Add("{'C':'UUID','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "total#":

                        // For total#:150.5 in double quotes, a[1] is 150.5" and dropping only the
                        // closing quote leaves 150.5, emitted with 'O':0.
                        _otrConditions.Add("{'C':'Total','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':0}");
                        break;

                    case "folio#":

                        _otrConditions.Add("{'C':'Folio','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':0}");
                        break;

                    case "folio":

                        // folio without # is handled exactly like folio#.
                        _otrConditions.Add("{'C':'Folio','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':0}");
                        break;

                    case "serie":

                        _otrConditions.Add("{'C':'Serie','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "guid":
                    case "GUID":

                        _otrConditions.Add("{'C':'GuidDocument','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "usuarioresponsable":
                    // The NOT prefix belongs to the key here, because it comes before the colon in
                    // the token; it only decides the 'I' flag.
                    case "NOT usuarioresponsable":
                            string itemValue = a[1];
                            if (itemValue.Contains("[0 TO z{]*"))
                            {
                                // A [0 TO z{]* value yields an empty value with 'O':0, plus 'I':1
                                // when the key had NOT and 'I':0 otherwise.
                                _otrConditions.Add("{'C':'UserResponsibleApp','V':[''],'O':0,'I':" + ((key.Contains("NOT")) ? "1}" : "0}"));
                            } else
                            {
                                // Any other value drops its last two characters and is emitted
                                // with 'O':1 and the same NOT-driven 'I' flag.
                                _otrConditions.Add("{'C':'UserResponsibleApp','V':['" + EscapeValue(itemValue.Remove(itemValue.Length - 2)) + "'],'O':1,'I':" + ((key.Contains("NOT")) ? "1}" : "0}"));
                            }
                            break;

                    case "hash":

                        _otrConditions.Add("{'C':'Hash','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "documentRefGuid":

                        _otrConditions.Add("{'C':'Guid_Rel','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "appTypeReference":
                        // After the closing quote is dropped, the app name must equal one of the
                        // three names below, with or without a NOT prefix; any other text adds no
                        // condition. For appTypeReference:NOT Bancos in double quotes, this gives
                        // IsAsoBancos with value 1 and 'I':1.
                        string appsString = a[1].Remove(a[1].Length - 1);
                        switch (appsString)
                        {
                            case "Contabilidad":
                            case "NOT Contabilidad":
                                // The ternary is written negated here but yields the same flag as
                                // the two cases below: 1 for NOT, 0 otherwise.
                                _otrConditions.Add("{'C':'IsAsoContabilidad','V':['1'],'O':0,'I':" + (!appsString.Contains("NOT") ? "0}" : "1}"));
                                break;

                            case "Bancos":
                            case "NOT Bancos":
                                _otrConditions.Add("{'C':'IsAsoBancos','V':['1'],'O':0,'I':" + (appsString.Contains("NOT") ? "1}" : "0}"));
                                break;

                            case "Comercial":
                            case "NOT Comercial":
                                _otrConditions.Add("{'C':'IsAsoComercial','V':['1'],'O':0,'I':" + (appsString.Contains("NOT") ? "1}" : "0}"));
                                break;
                        }
                        break;

                    case "tipocomprobante":
                    case "TipoComprobante":

                        string tipocomprobanteVal = a[1].Remove(a[1].Length - 1);
                        if (tipocomprobanteVal.Contains("NOT"))
                        {
                            tipocomprobanteVal = tipocomprobanteVal.Replace("NOT", "").Trim();
                            _otrConditions.Add("{'C':'TipoComprobante','V':['" + EscapeValue(tipocomprobanteVal) + "'],'O':0,'I':1}");
                        } else
                        {
                            _otrConditions.Add("{'C':'TipoComprobante','V':['" + EscapeValue(tipocomprobanteVal) + "'],'O':0,'I':0}");
                        }
                        break;

                    case "type":

                        string typeval = a[1];

                        // With NOT, the text NOT plus a space is removed and only the closing
                        // quote dropped, giving 'O':0 and 'I':1; type:NOT Nomina in double quotes
                        // yields Nomina. Without NOT, two characters are dropped and 'O':1 is
                        // used.
                        if (typeval.Contains("NOT"))
                        {
                            string val = typeval.Replace("NOT ", "");
                            val = val.Remove(val.Length - 1);
                            _otrConditions.Add("{'C':'Type_Ext','V':['" + EscapeValue(val) + "'],'O':0,'I':1}");
                        } else
                        {
                            _otrConditions.Add("{'C':'Type_Ext','V':['" + EscapeValue(typeval.Remove(typeval.Length - 2)) + "'],'O':1}");
                        }
                        break;

                    case "Nom NumEmpleado":

                        typeval = a[1];
                        // For the [0 TO z{]* value the flag runs the other way from
                        // usuarioresponsable: 'I':0 when NOT is present and 'I':1 otherwise.
                        if (typeval.Contains("[0 TO z{]*"))
                        {
                            _otrConditions.Add("{'C':'NominaReceptorNumEmpleado','V':[''],'O':0,'I':" + ((typeval.Contains("NOT")) ? "0}" : "1}"));
                        }
                        else
                        {
                            // A value containing * drops two characters and uses 'O':1. Otherwise
                            // only the quote is dropped and 'O':0 is used, so Nom NumEmpleado:123
                            // in double quotes gives 123 with 'O':0.
                            if (typeval.Contains("*"))
                            {
                                _otrConditions.Add("{'C':'NominaReceptorNumEmpleado','V':['" + EscapeValue(typeval.Remove(typeval.Length - 2)) + "'],'O':1}");
                            }
                            else
                            {
                                _otrConditions.Add("{'C':'NominaReceptorNumEmpleado','V':['" + EscapeValue(typeval.Remove(typeval.Length - 1)) + "'],'O':0}");
                            }
                        }

                        break;

                    case "formadepagop":

                        typeval = a[1];
                        // Same rules as Nom NumEmpleado: an empty-valued condition with 'I':0 for
                        // NOT and 'I':1 otherwise, then the * test choosing between 'O':1 and
                        // 'O':0.
                        if (typeval.Contains("[0 TO z{]*"))
                        {
                            _otrConditions.Add("{'C':'ComplementoPagoFormaDePago','V':[''],'O':0,'I':" + ((typeval.Contains("NOT")) ? "0}" : "1}"));
                        }
                        else
                        {
                            if (typeval.Contains("*"))
                            {
                                _otrConditions.Add("{'C':'ComplementoPagoFormaDePago','V':['" + EscapeValue(typeval.Remove(typeval.Length - 2)) + "'],'O':1}");
                            }
                            else
                            {
                                _otrConditions.Add("{'C':'ComplementoPagoFormaDePago','V':['" + EscapeValue(typeval.Remove(typeval.Length - 1)) + "'],'O':0}");
                            }                            
                        }

                        break;

                    case "DocumentReferences":
                        /*
                         * Sintaxis esperada
                         * DocumentReferences:'<referencia>'
                         *  -Retorna: Documentos asociados a la referencia indicada
                        */
                        string references = a[1];

                        // Drops the closing double quote, trims spaces, then strips one single
                        // quote from each end, so DocumentReferences:'ABC' in double quotes yields
                        // ABC. The value must be non-empty after trimming, because Substring(0, 1)
                        // throws on an empty string.
                        references = references.Remove(references.Length - 1, 1);
                        references = references.TrimEnd();
                        references = references.TrimStart();

                        if (references.Substring(0, 1) == "'")
                        {
                            references = references.Substring(1, references.Length - 1);
                        }
                        if (references.Substring(references.Length - 1, 1) == "'")
                        {
                            references = references.Substring(0, references.Length - 1);
                        }

                        // Emitted with 'O':3, the operator code the CFDI/CFD presets also use.
                        _otrConditions.Add("{'C':'GuidDocument','V':['" + EscapeValue(references) + "'],'O':3}");

                        break;
                    #endregion

                    #region Management Document Search
                    case "appStatus":

                        // Status tokens left over after the combination branches are handled here
                        // like any other text field.
                        _otrConditions.Add("{'C':'MetadataEstatusApp','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "proceso":

                        _otrConditions.Add("{'C':'ProcessApp','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "estado validacion":

                        // Unlike most 'O':1 cases, only the closing quote is dropped here.
                        _otrConditions.Add("{'C':'Validez','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':1}");
                        break;

                    case "archivo origen":

                        _otrConditions.Add("{'C':'SourceFile','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "numoperacion":

                        _otrConditions.Add("{'C':'NumOperacionPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "documentType":

                        _otrConditions.Add("{'C':'Type_Ext','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    #endregion

                    #region Payment Search

                    case "moneda":

                        // All payment fields from here to the end of this region drop two
                        // characters and use 'O':1.
                        _otrConditions.Add("{'C':'MonedaPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "formapago":

                        _otrConditions.Add("{'C':'FormaPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "tipocambio":

                        _otrConditions.Add("{'C':'TipoCambio','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "monto":

                        _otrConditions.Add("{'C':'MontoPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "rfcemisorctaord":

                        _otrConditions.Add("{'C':'RfcEmisorCtaOrdPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "ctaordenante":

                        _otrConditions.Add("{'C':'CtaOrdenantePago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "rfcemisorctaben":

                        _otrConditions.Add("{'C':'RfcEmisorCtaBenPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "ctabeneficiario":

                        _otrConditions.Add("{'C':'CtaBeneficiarioPago','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;
                    #endregion

                    #region Payroll Search

                    case "Nom Ejercicio":
                    case "Nom Ejercicio#":

                        // Both spellings, with and without #, drop only the closing quote and use
                        // 'O':1; the Nom Periodo cases below do the same.
                        _otrConditions.Add("{'C':'Year','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':1}");
                        break;

                    case "Nom Periodo#":
                    case "Nom Periodo":

                        _otrConditions.Add("{'C':'Period','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':1}");
                        break;

                    case "Nom FechaInicialPago":

                        // Payroll dates use the same range conversion as fecha but map to fixed
                        // column names rather than a capitalised key.
                        string dateStrNomFechaInicial = this.formatDateFieldValues(a[1]);
                        _otrConditions.Add("{'C':'ComplementoNominaFechaInicialPago','V':['" + dateStrNomFechaInicial + "'],'O':2}");
                        break;

                    case "Nom FechaFinalPago":

                        string dateStrNomFechaFinal = this.formatDateFieldValues(a[1]);
                        _otrConditions.Add("{'C':'ComplementoNominaFechaFinalPago','V':['" + dateStrNomFechaFinal + "'],'O':2}");
                        break;

                    case "Nom Departamento":

                        _otrConditions.Add("{'C':'NominaReceptorDepartamento','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "Nom NumSeguridadSocial":

                        _otrConditions.Add("{'C':'NominaReceptorNumSeguridadSocial','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "Nom FechaPago":

                        string dateStrNomFechaPago = this.formatDateFieldValues(a[1]);
                        _otrConditions.Add("{'C':'ComplementoNominaFechaPago','V':['" + dateStrNomFechaPago + "'],'O':2}");
                        break;

                    case "Nom NetoRecibo#":
                    case "Nom NetoRecibo":

                        _otrConditions.Add("{'C':'TotalPayRoll','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    #endregion

                    #region Declaration Search

                    case "Anio":

                        _otrConditions.Add("{'C':'AnioDec','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "Mes":

                        typeval = a[1];
                        if (typeval.Contains("[0 TO z{]*"))
                        {
                            // Mes follows the Nom NumEmpleado rule for [0 TO z{]*, 'I':0 with NOT
                            // and 'I':1 without. Any other value drops two characters with 'O':1.
                            _otrConditions.Add("{'C':'PeriodoDec','V':[''],'O':0,'I':" + ((typeval.Contains("NOT")) ? "0}" : "1}"));
                        }
                        else
                        {
                            _otrConditions.Add("{'C':'PeriodoDec','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        }
                        break;
                    case "periodoDesc":

                        _otrConditions.Add("{'C':'PeriodDescDeclaracion','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "noOperacion":

                        _otrConditions.Add("{'C':'OperationNumDeclaracion','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "Nom RegistroPatronal":

                        _otrConditions.Add("{'C':'NominaEmisorRegistroPatronal','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;
                    #endregion

                    #region Retivo
                    case "folioStr":

                        // folioStr and FolioRetencion produce the same condition; the retention
                        // branches above rewrite folioStr to FolioRetencion before this switch
                        // runs.
                        _otrConditions.Add("{'C':'FolioRetencion','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "UUIDRetenciones":

                        _otrConditions.Add("{'C':'UUIDRetenciones','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "RFCReceptorRet":

                        _otrConditions.Add("{'C':'RFCReceptorRet','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "NomDenRazSocRRet":

                        _otrConditions.Add("{'C':'NomDenRazSocRRet','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "CveRetDesc":

                        _otrConditions.Add("{'C':'CveRetDesc','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;

                    case "MontoTotRetRetencion":

                        // Retention totals mirror total#: only the closing quote is dropped and
                        // 'O':0 is used.
                        _otrConditions.Add("{'C':'MontoTotRetRetencion','V':['" + EscapeValue(a[1].Remove(a[1].Length - 1)) + "'],'O':0}");
                        break;

                    case "FolioRetencion":

                        _otrConditions.Add("{'C':'FolioRetencion','V':['" + EscapeValue(a[1].Remove(a[1].Length - 2)) + "'],'O':1}");
                        break;
                        #endregion
                }
            }

            // Generic conditions follow the preset text, which already ends in a comma when a
            // combination branch matched.
            metadata += string.Join(",", _otrConditions);

            // The fallback runs only when the regex found nothing at all; word matches that
            // produced no condition still prevent it. It splits the original keyword, so Serie:A
            // with no quotes or whitespace yields {'C':'Serie','V':['A'],'O':0}. A keyword without
            // a colon gets an empty value.
            if (mc.Count == 0)
            {
                string[] k = sourceKeyword.Split(':');
                metadata += "{'C':'" + EscapeValue(k[0]) + "','V':['" + EscapeValue(k.Length > 1 ? k[1] : string.Empty) + "'],'O':0}";
            }
            #endregion

            return metadata;
        }

        /// <summary>
        /// Maps a search field name to its storage column name without building a condition. For
        /// receptor rfc, receptor nombre, uuid, total and folio, and their aliases, it picks the
        /// retention column when type equals the name of DSLCommon.MetadataType.Retenciones.
        /// </summary>
        public string parserField(string field, string type)
        {
            string result = string.Empty;
            switch (field)
            {
                case "fecha":
                case "timeStamp":

                    result = "Fecha";
                    break;

                case "receptor rfc":
                case "rfcreceptor":

                    // type is compared with the enum member's name as text, so any other string,
                    // including null, selects the non-retention column.
                    if(type == DSLCommon.MetadataType.Retenciones.ToString())
                    {
                        result = "RFCReceptorRet";
                        break;
                    }
                    else { result = "RFCReceptor"; break; }

                case "emisor rfc":
                case "rfcemisor":

                    result = "RFCEmisor";
                    break;

                case "receptor nombre":
                case "nombrereceptor":
                    if (type == DSLCommon.MetadataType.Retenciones.ToString())
                    {
                        result = "NomDenRazSocRRet";
                        break;
                    }
                    else { result = "NombreReceptor";  break; }
                    

                case "emisor nombre":
                case "nombreemisor":

                    result = "NombreEmisor";
                    break;

                case "referencia":

                    result = "ReferenceApp";
                    break;

                case "observaciones":

                    result = "NotesApp";
                    break;

                case "uuid":

                    if (type == DSLCommon.MetadataType.Retenciones.ToString())
                    {
                        result = "UUIDRetenciones";
                        break;
                    }
                    else { result = "UUID"; break; }

                case "total":

                    if (type == DSLCommon.MetadataType.Retenciones.ToString())
                    {
                        result = "MontoTotRetRetencion";
                        break;
                    }
                    else { result = "Total"; break; }

                case "folio":

                    if (type == DSLCommon.MetadataType.Retenciones.ToString())
                    {
                        result = "FolioRetencion";
                        break;
                    }
                    else { result = "Folio"; break; }
                    

                case "serie":

                    result = "Serie";
                    break;

                case "guid":

                    result = "GuidDocument";
                    break;

                case "usuarioresponsable":

                    result = "UserResponsibleApp";
                    break;

                case "hash":

                    result = "Hash";
                    break;

                case "documentRefGuid":

                    result = "Guid_Rel";
                    break;

                case "GuidAcusePDF":

                    result = "PdfAcknowledgementGuidDeclaracion";
                    break;

                case "GuidAcuseXML":

                    result = "XmlAcknowledgementGuidDeclaracion";
                    break;

                case "appStatus":

                    result = "MetadataEstatusApp";
                    break;

                case "type":

                    result = "Type_Ext";
                    break;

                case "rfc":

                    result = "RFCDec";
                    break;

                case "noOperacion":

                    result = "OperationNumDeclaracion";
                    break;

                case "Mes":

                    result = "PeriodoDec";
                    break;

                case "archivo origen":

                    result = "SourceFile";
                    break;

                case "proceso":

                    result = "ProcessApp";
                    break;

                case "documentType":

                    result = "Type_Ext";
                    break;

                case "numoperacion":

                    result = "NumOperacionPago";
                    break;

                case "moneda":

                    result = "MonedaPago";
                    break;

                case "formapago":

                    // From here on the cases assign to field instead of result. result stays
                    // empty, so the return statement falls back to field and the mapped name is
                    // still returned; formapago yields FormaPago.
                    field = "FormaPago";
                    break;

                case "tipocambio":

                    field = "TipoCambio";
                    break;

                case "monto":

                    field = "MontoPago";
                    break;

                case "rfcemisorctaord":

                    field = "RfcEmisorCtaOrdPago";
                    break;

                case "ctaordenante":

                    field = "CtaOrdenantePago";
                    break;

                case "rfcemisorctaben":

                    field = "RfcEmisorCtaBenPago";
                    break;

                case "ctabeneficiario":

                    field = "CtaBeneficiarioPago";
                    break;

                case "Nom Ejercicio":

                    field = "Year";
                    break;

                case "Nom Periodo#":
                case "Nom Periodo":

                    field = "Period";
                    break;

                case "Nom FechaInicialPago":

                    field = "ComplementoNominaFechaInicialPago";
                    break;

                case "Nom FechaFinalPago":

                    field = "ComplementoNominaFechaFinalPago";
                    break;

                case "Nom Departamento":

                    field = "NominaReceptorDepartamento";
                    break;

                case "Nom NumEmpleado":

                    field = "NominaReceptorNumEmpleado";
                    break;

                case "Nom NumSeguridadSocial":

                    field = "NominaReceptorNumSeguridadSocial";
                    break;

                case "Nom FechaPago":

                    field = "ComplementoNominaFechaPago";
                    break;

                case "Nom NetoRecibo#":
                case "Nom NetoRecibo":

                    field = "TotalPayRoll";
                    break;

                case "estado validacion":

                    field = "Validez";
                    break;

                case "Anio":

                    field = "AnioDec";
                    break;

                case "periodoDesc":

                    field = "PeriodDescDeclaracion";
                    break;

                case "EmisionDate":

                    field = "EmisionDateDec";
                    break;

                case "Nom RegistroPatronal":

                    field = "NominaEmisorRegistroPatronal";
                    break;

                case "folioStr":

                    field = "FolioRetencion";
                    break;

                default:

                    // Unknown names pass through unchanged.
                    result = field;
                    break;
            }

            // An empty result means a case assigned field, or the default ran with an empty field;
            // either way field is returned.
            return result == string.Empty ? field : result;
        }

        /// <summary>
        /// Converts a range value such as [A TO B], followed by the token's closing quote, into
        /// dd/MM/yyyy dates joined by a pipe. Each bound is a number decoded by
        /// DateTime.FromBinary, except a lower bound written as 0, which maps to 01/01/1900. For [0
        /// TO n] plus the quote, the parts are "0 " and " n", giving 01/01/1900|date of n.
        /// </summary>
        private string formatDateFieldValues(string value)
        {
            string valueStr = value.Replace("[", "").Replace("]", "");
            // After the brackets are gone, the last character is the token's closing double quote,
            // which is removed here.
            valueStr = valueStr.Remove(valueStr.Length - 1);
            string[] datesSplitBy = { "TO" };
            // Splitting on TO keeps the spaces around it. long.Parse below accepts that
            // surrounding whitespace.
            string[] datesStr = valueStr.Split(datesSplitBy, StringSplitOptions.None);
            DateTime date;
            string result = string.Empty;
            for (var i = 0; i < datesStr.Count(); i++)
            {
                // Only the exact text "0 " (a zero lower bound followed by the space before TO)
                // takes this branch. A zero upper bound reads " 0" and goes to FromBinary, which
                // decodes it as 01/01/0001.
                if (datesStr[i] == "0 ")
                {
                    date = DateTime.Parse("01/01/1900");
                }
                else
                {
                    // The number is read as the output of DateTime.ToBinary, so the ticks and the
                    // kind bits it carries are both decoded.
                    date = DateTime.FromBinary(long.Parse(datesStr[i]));
                }
                result += date.ToString("dd/MM/yyyy");
                // A separator is added after a part unless its text equals the last part's text,
                // so a value with no TO yields a single date with no pipe.
                if (datesStr[i] != datesStr[datesStr.Count() - 1])
                {
                    result += "|";
                }
            }

            return result;
        }

        /// <summary>
        /// JsonConvert.ToString with a single-quote delimiter produces a quoted literal with
        /// embedded single quotes and backslashes escaped, so O'Neil becomes 'O\'Neil'. Dropping
        /// the first and last characters removes the delimiters, and the result can sit between the
        /// quotes that the condition text supplies.
        /// </summary>
        private static string EscapeValue(string value)
        {
            string quoted = JsonConvert.ToString(value, '\'');
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
