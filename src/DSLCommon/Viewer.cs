/*
 * Turns search result rows into typed header objects for document views. Each ViewType maps to one
 * PV class. GetHeaderFromDocuments parses every row as a JSON array of Name and Value terms and
 * copies each value into the matching string property by reflection. PVResultHeader carries a
 * results JSON string together with range and total fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace DSLCommon
{
    /// <summary>
    /// Picks the header class that CreateHeader builds; HeaderAlmacenados and any value not listed
    /// there get PVAlmacenados.
    /// </summary>
    public enum ViewType
    {
        HeaderAlmacenados,
        PolizaTxt,
        HeaderReciboNomina,
        HeaderRetencionesEmitidas,
        HeaderRetencionesRecibidas,
        HeaderDoctosContaBan,
        HeaderPagosEmitidos,
        HeaderPagosRecibidos
    }

    public class PVResultHeader
    {
        public string PVResultsJSON { get; set; }
        public int RangeFrom { get; set; }
        public int RangeTo { get; set; }
        public int TotalRows { get; set; }
    }

    public class PVResult
    {
        public string GuidDocument { get; set; }
    }

    /// <summary>
    /// Base for CFDI-style headers; the payroll, linked-document and payment headers inherit these
    /// fields.
    /// </summary>
    public class PVAlmacenados : PVResult
    {
        public string Fecha { get; set; }
        public string Serie { get; set; }
        public string Folio { get; set; }
        public string RFCEmisor { get; set; }
        public string NombreEmisor { get; set; }
        public string RFCReceptor { get; set; }
        public string NombreReceptor { get; set; }
        public string Total { get; set; }
        public string UUID { get; set; }
        public string TipoComprobante { get; set; }
        public string MetadataEstatusApp { get; set; }
        public string UserResponsibleApp { get; set; }
        public string ReferenceApp { get; set; }
        public string NotesApp { get; set; }
    }

    public class PVReciboNomina : PVAlmacenados
    {
        public string NominaReceptorNumEmpleado { get; set; }
        public string NominaReceptorDepartamento { get; set; }
        public string ComplementoNominaFechaPago { get; set; }
        public string ComplementoNominaFechaInicialPago { get; set; }
        public string ComplementoNominaFechaFinalPago { get; set; }
    }

    public class PVDoctosContaBan : PVAlmacenados
    {
        public string IsAsoContabilidad { get; set; }
        public string IsAsoComercial { get; set; }
        public string IsAsoBancos { get; set; }
    }

    public class PVPayments : PVAlmacenados
    {
        public string ComplementoPagoFechaPago { get; set; }
        public string ComplementoPagoFormaDePago { get; set; }
        public string MonedaPago { get; set; }
        public string MontoPago { get; set; }
        public string NumOperacionPago { get; set; }
    }

    /// <summary>
    /// Derives straight from PVResult, so retention headers have none of the PVAlmacenados fields.
    /// </summary>
    public class PVRetenciones : PVResult
    {
        public string FechaExpRet { get; set; }
        public string FolioRetencion { get; set; }
        public string RFCReceptorRet { get; set; }
        public string NomDenRazSocRRet { get; set; }
        public string UUIDRetenciones { get; set; }
        public string MontoTotRetRetencion { get; set; }
        public string CveRetDesc { get; set; }
    }

    /// <summary>
    /// Built for PolizaTxt views.
    /// </summary>
    public class PVOthers : PVResult
    {
        public string TimeStamp { get; set; }
        public string SourceFile { get; set; }
        public string Type_Otro { get; set; }
        public string UserResponsibleApp { get; set; }
        public string ReferenceApp { get; set; }
        public string NotesApp { get; set; }
    }

    public class PVAssociated
    {
        public string AggregationType { get; set; }
        public string ApplicationType { get; set; }
        public string Comment { get; set; }
        public string GuidDocument { get; set; }
        public string GuidReference { get; set; }
    }

    public class ViewerProvider
    {
        private readonly ViewType _viewType;

        public ViewerProvider(ViewType viewType)
        {
            _viewType = viewType;
        }

        /// <summary>
        /// Example: under HeaderAlmacenados, the row
        /// [{"Name":"folio","Value":"15"},{"Name":"Extra","Value":"x"}] sets Folio to 15 and skips
        /// Extra.
        /// </summary>
        public List<PVResult> GetHeaderFromDocuments(IEnumerable<string> rows)
        {
            var result = new List<PVResult>();
            foreach (string row in rows)
            {
                PVResult header = CreateHeader();
                foreach (JToken term in JArray.Parse(row))
                {
                    // Case is ignored in the lookup, so folio fills Folio; a name with no matching
                    // public property gives null and is skipped.
                    PropertyInfo property = header.GetType().GetProperty((string)term["Name"], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    // Properties that are not strings keep their defaults; a term with no Value
                    // sets the property to null.
                    if (property != null && property.PropertyType == typeof(string))
                    {
                        property.SetValue(header, (string)term["Value"]);
                    }
                }
                // Every row yields one header, even when none of its terms matched.
                result.Add(header);
            }
            return result;
        }

        private PVResult CreateHeader()
        {
            // Cases that share a return map two views to one class; both retention views, for
            // example, give PVRetenciones.
            switch (_viewType)
            {
                case ViewType.PolizaTxt:
                    return new PVOthers();
                case ViewType.HeaderReciboNomina:
                    return new PVReciboNomina();
                case ViewType.HeaderRetencionesEmitidas:
                case ViewType.HeaderRetencionesRecibidas:
                    return new PVRetenciones();
                case ViewType.HeaderDoctosContaBan:
                    return new PVDoctosContaBan();
                case ViewType.HeaderPagosEmitidos:
                case ViewType.HeaderPagosRecibidos:
                    return new PVPayments();
                default:
                    return new PVAlmacenados();
            }
        }
    }
}
