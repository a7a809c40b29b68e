-- Company template DocumentMetadata: the metadata of a company's documents
-- (schemas document_<guid>_metadata and other_<guid>_metadata).
-- Applied with the search path set to the target schema; safe to apply again.

DO $$
DECLARE f regprocedure;
BEGIN
    FOR f IN SELECT p.oid FROM pg_proc p WHERE p.pronamespace = current_schema()::regnamespace LOOP
        EXECUTE 'DROP FUNCTION ' || f::text;
    END LOOP;
END $$;

CREATE TABLE IF NOT EXISTS "Document" (
    "GuidDocument" text PRIMARY KEY,
    "Type" text,
    "Type_Ext" text,
    "Type_Otro" text,
    "IdTipoDocumento" text,
    "Path" text,
    "Hash" text,
    "TimeStamp" timestamp NOT NULL DEFAULT now(),
    "SourceFile" text,
    "ApplicationType" text,
    "AggregationType" text,
    "Comment" text,
    "MetadataEstatusApp" text,
    "ReferenceApp" text,
    "NotesApp" text,
    "UserResponsibleApp" text,
    "ProcessApp" text,
    "NoPaymentStatusapp" text,
    "ClaveDescripcion" text,
    "Version" text,
    "Serie" text,
    "Folio" text,
    "Fecha" timestamp,
    "RFCEmisor" text,
    "NombreEmisor" text,
    "RFCReceptor" text,
    "NombreReceptor" text,
    "SubTotal" numeric,
    "Descuento" numeric,
    "Total" numeric,
    "TotalImpuestosRetenidos" numeric,
    "Moneda" text,
    "TipoCambio" text,
    "FormaPago" text,
    "MetodoPago" text,
    "CondicionesPago" text,
    "LugarExp" text,
    "NumeroCertificado" text,
    "TipoComprobante" text,
    "UUID" text,
    "FechaTimbrado" timestamp,
    "Validez" text,
    "IsAsoContabilidad" integer NOT NULL DEFAULT 0,
    "IsAsoComercial" integer NOT NULL DEFAULT 0,
    "IsAsoBancos" integer NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS "IX_Document_UUID" ON "Document" ("UUID");

CREATE TABLE IF NOT EXISTS "Nomina" (
    "GuidDocument" text PRIMARY KEY,
    "NominaEmisorRegistroPatronal" text,
    "NominaReceptorPeriodicidadPago" text,
    "NominaReceptorNumSeguridadSocial" text,
    "NominaReceptorNumEmpleado" text,
    "NominaReceptorDepartamento" text,
    "ComplementoNominaFechaPago" timestamp,
    "ComplementoNominaFechaInicialPago" timestamp,
    "ComplementoNominaFechaFinalPago" timestamp,
    "ComplementoNominaNumSeguridadSocial" text,
    "TotalPayRoll" text,
    "SalaryType" text,
    "Period" text,
    "Year" text,
    "StartPeriodDate" text,
    "EndPeriodDate" text
);

CREATE TABLE IF NOT EXISTS "Pago" (
    "GuidDocument" text PRIMARY KEY,
    "ComplementoPagoFormaDePago" text,
    "ComplementoPagoFechaPago" timestamp,
    "NumOperacionPago" text,
    "MonedaPago" text,
    "TipoCambioPago" text,
    "MontoPago" numeric,
    "RfcEmisorCtaOrdPago" text,
    "CtaOrdenantePago" text,
    "RfcEmisorCtaBenPago" text,
    "CtaBeneficiarioPago" text
);

CREATE TABLE IF NOT EXISTS "Retencion" (
    "GuidDocument" text PRIMARY KEY,
    "FechaExpRet" timestamp,
    "FolioRetencion" text,
    "RFCReceptorRet" text,
    "NomDenRazSocRRet" text,
    "UUIDRetenciones" text,
    "MontoTotRetRetencion" numeric,
    "CveRetDesc" text
);

CREATE TABLE IF NOT EXISTS "Declaracion" (
    "GuidDocument" text PRIMARY KEY,
    "PeriodoDec" integer,
    "AnioDec" integer,
    "EmisionDateDec" timestamp,
    "OperationNumDeclaracion" text,
    "PdfAcknowledgementGuidDeclaracion" text,
    "XmlAcknowledgementGuidDeclaracion" text,
    "PeriodDescDeclaracion" text,
    "FileNameDeclaracion" text,
    "ValidationStatusDeclaracion" text,
    "RFCDec" text,
    "TipoEnvioDeclaracion" text,
    "TipoSolicitudDeclaracion" text,
    "NoOrderDec" text,
    "NoTramiteDec" text
);

-- References: Guid_Exp (the document the reference belongs to) -> Guid_Rel (the related document)
CREATE TABLE IF NOT EXISTS "Expediente" (
    "Guid_Exp" text NOT NULL,
    "Guid_Rel" text NOT NULL,
    "Type_Exp" text,
    "ApplicationType_Exp" text NOT NULL DEFAULT '',
    "Comment_Exp" text,
    "TimeStamp_Exp" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("Guid_Exp", "Guid_Rel", "ApplicationType_Exp")
);
CREATE INDEX IF NOT EXISTS "IX_Expediente_Rel" ON "Expediente" ("Guid_Rel");

CREATE TABLE IF NOT EXISTS "Certificado" (
    "GuidCertificate" text PRIMARY KEY,
    "LlavePublica" text,
    "LlavePrivada" text,
    "DocumentCertificadoNumSerieCert" text,
    "Fecha_InicialCert" timestamp,
    "Fecha_FinalCert" timestamp,
    "SubjectName" text,
    "IssuerName" text,
    "ActualCSDStatus" text,
    "EsCertificadoPrueba" boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS "DocumentStatus" (
    "GuidDocument" text PRIMARY KEY,
    "Status" integer,
    "IdError" text,
    "ErrorDescription" text,
    "TimeStamp" timestamp NOT NULL DEFAULT now()
);

-- Query mapping (read by DigitalStorage.SQL.QM.DictionaryMapContext): the tables that the
-- query JSON may name, joined on their key column, and attribute names that differ from the column's.
CREATE TABLE IF NOT EXISTS "QueryTable" (
    "TableName" text PRIMARY KEY,
    "KeyColumn" text NOT NULL,
    "Priority" integer NOT NULL
);
CREATE TABLE IF NOT EXISTS "QueryAlias" (
    "Attribute" text PRIMARY KEY,
    "TableName" text NOT NULL,
    "ColumnName" text NOT NULL
);
INSERT INTO "QueryTable" VALUES
    ('Document', 'GuidDocument', 1),
    ('Nomina', 'GuidDocument', 2),
    ('Pago', 'GuidDocument', 3),
    ('Retencion', 'GuidDocument', 4),
    ('Declaracion', 'GuidDocument', 5),
    ('Expediente', 'Guid_Exp', 6),
    ('Certificado', 'GuidCertificate', 7)
ON CONFLICT DO NOTHING;
INSERT INTO "QueryAlias" VALUES
    ('Status', 'Document', 'MetadataEstatusApp'),
    ('CondicionPago', 'Document', 'CondicionesPago'),
    ('LugarExpedicion', 'Document', 'LugarExp'),
    ('NoCertificado', 'Document', 'NumeroCertificado'),
    ('NumSerieCert', 'Certificado', 'DocumentCertificadoNumSerieCert'),
    ('EstadoCert', 'Certificado', 'ActualCSDStatus')
ON CONFLICT DO NOTHING;

-- Helpers

CREATE FUNCTION "fnXmlText"(value text) RETURNS text
LANGUAGE sql IMMUTABLE AS $$
    SELECT NULLIF(replace(replace(replace(replace(replace(replace(replace($1,
        '&lt;', '<'), '&gt;', '>'), '&quot;', '"'), '&apos;', ''''), '&#xD;', chr(13)), '&#xA;', chr(10)), '&amp;', '&'), '');
$$;

-- The first value of one of the attributes (or child elements) named in names of the first element reached by path
CREATE FUNCTION "fnXmlValue"(doc xml, path text, names text[]) RETURNS text
LANGUAGE plpgsql IMMUTABLE AS $$
#variable_conflict use_column
DECLARE
    n text;
    v xml[];
BEGIN
    IF doc IS NULL THEN
        RETURN NULL;
    END IF;
    FOREACH n IN ARRAY names LOOP
        v := xpath(format('(%s)[1]/@%s', path, n), doc);
        IF coalesce(array_length(v, 1), 0) = 0 THEN
            v := xpath(format('(%s)[1]/*[local-name()=''%s'']/text()', path, n), doc);
        END IF;
        IF coalesce(array_length(v, 1), 0) > 0 THEN
            RETURN "fnXmlText"(v[1]::text);
        END IF;
    END LOOP;
    RETURN NULL;
END $$;

CREATE FUNCTION "fnTimestamp"(value text) RETURNS timestamp
LANGUAGE plpgsql IMMUTABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN NULLIF(trim($1), '')::timestamp;
EXCEPTION WHEN others THEN
    RETURN NULL;
END $$;

CREATE FUNCTION "fnNumeric"(value text) RETURNS numeric
LANGUAGE plpgsql IMMUTABLE AS $$
#variable_conflict use_column
BEGIN
    RETURN NULLIF(trim($1), '')::numeric;
EXCEPTION WHEN others THEN
    RETURN NULL;
END $$;

-- true when this schema holds the documents (CFDI, CFD) rather than the others
CREATE FUNCTION "fnIsDocumentSchema"() RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT current_schema() LIKE 'document\_%';
$$;

-- The metadata schemas of this company (this one and its sibling)
CREATE FUNCTION "fnMetadataSchemas"() RETURNS text[]
LANGUAGE sql STABLE AS $$
    SELECT ARRAY(SELECT n.nspname::text FROM pg_namespace n
                 WHERE n.nspname IN (current_schema(),
                                     regexp_replace(current_schema(), '^other_', 'document_'),
                                     regexp_replace(current_schema(), '^document_', 'other_'))
                 ORDER BY n.nspname <> current_schema());
$$;

-- Documents

-- Stores a document's metadata. pXmlFile is the metadata XML (root Metadata, attribute Type,
-- element Document holding the CFDI, CFD, retention or other XML); the other parameters, when given, win.
-- A CFDI or CFD goes to the document_ schema only, any other type to the other_ schema only.
CREATE FUNCTION "Document.InsUpd"(
    "pXmlFile" text DEFAULT NULL,
    "pDeleteDocument" boolean DEFAULT false,
    "pSobreEscribe" boolean DEFAULT true,
    "Type" text DEFAULT NULL,
    "Path" text DEFAULT NULL,
    "Hash" text DEFAULT NULL,
    "Status" text DEFAULT NULL,
    "ApplicationType" text DEFAULT NULL,
    "MetadataEstatusApp" text DEFAULT NULL,
    "UserResponsibleApp" text DEFAULT NULL,
    "ReferenceApp" text DEFAULT NULL,
    "NotesApp" text DEFAULT NULL,
    "TimeStamp" text DEFAULT NULL,
    "ProcessApp" text DEFAULT NULL,
    "NoPaymentStatusapp" text DEFAULT NULL,
    "ClaveDescripcion" text DEFAULT NULL,
    "SourceFile" text DEFAULT NULL,
    "Type_Otro" text DEFAULT NULL,
    "Type_Ext" text DEFAULT NULL,
    "IdTipoDocumento" text DEFAULT NULL,
    "StartPeriodDate" text DEFAULT NULL,
    "EndPeriodDate" text DEFAULT NULL,
    "Period" text DEFAULT NULL,
    "Year" text DEFAULT NULL,
    "TotalPayRoll" text DEFAULT NULL,
    "SalaryType" text DEFAULT NULL,
    "EmisionDate" text DEFAULT NULL,
    "Guid" text DEFAULT NULL,
    "AggregationType" text DEFAULT NULL,
    "Comment" text DEFAULT NULL)
RETURNS TABLE ("Result" text)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    m xml;
    root text := '/*[local-name()=''Metadata'']';
    cmp text := '//*[local-name()=''Comprobante'']';
    nom text := '//*[local-name()=''Nomina'']';
    pag text := '//*[local-name()=''Pago'']';
    ret text := '//*[local-name()=''Retenciones'']';
    v_guid text;
    v_type text;
    v_kind text;
    v_otro text;
    v_exists boolean;
BEGIN
    IF NULLIF(trim("pXmlFile"), '') IS NOT NULL THEN
        m := xmlparse(document regexp_replace("pXmlFile", '^\s*(\xEF\xBB\xBF|\uFEFF)?\s*(<\?xml[^>]*\?>)?', ''));
    END IF;

    v_guid := lower(coalesce(NULLIF("Document.InsUpd"."Guid", ''), "fnXmlValue"(m, root, ARRAY['GuidDocument', 'Guid'])));
    IF v_guid IS NULL THEN
        RAISE EXCEPTION 'The metadata holds no GuidDocument';
    END IF;
    v_type := coalesce(NULLIF("Document.InsUpd"."Type", ''), "fnXmlValue"(m, root, ARRAY['Type']));
    v_kind := upper(substring(coalesce(v_type, '') FROM '^[A-Za-z]*'));
    IF (v_kind IN ('CFDI', 'CFD')) <> "fnIsDocumentSchema"() THEN
        RETURN;
    END IF;
    IF xpath_exists(ret, m) THEN
        v_otro := 'Retenciones';
    ELSIF v_kind IN ('CFDI', 'CFD') AND xpath_exists(nom, m) THEN
        v_otro := 'Nomina';
    ELSIF v_kind IN ('CFDI', 'CFD') THEN
        v_otro := v_kind;
    ELSE
        v_otro := 'Other';
    END IF;

    v_exists := EXISTS (SELECT 1 FROM "Document" d WHERE d."GuidDocument" = v_guid);
    IF v_exists AND NOT coalesce("pSobreEscribe", true) THEN
        RETURN QUERY SELECT v_guid;
        RETURN;
    END IF;
    IF v_exists AND coalesce("pDeleteDocument", false) THEN
        DELETE FROM "Nomina" n WHERE n."GuidDocument" = v_guid;
        DELETE FROM "Pago" p WHERE p."GuidDocument" = v_guid;
        DELETE FROM "Retencion" r WHERE r."GuidDocument" = v_guid;
    END IF;

    INSERT INTO "Document" AS d (
        "GuidDocument", "Type", "Type_Ext", "Type_Otro", "IdTipoDocumento", "Path", "Hash", "TimeStamp",
        "SourceFile", "ApplicationType", "AggregationType", "Comment",
        "MetadataEstatusApp", "ReferenceApp", "NotesApp", "UserResponsibleApp", "ProcessApp", "NoPaymentStatusapp", "ClaveDescripcion",
        "Version", "Serie", "Folio", "Fecha", "RFCEmisor", "NombreEmisor", "RFCReceptor", "NombreReceptor",
        "SubTotal", "Descuento", "Total", "TotalImpuestosRetenidos", "Moneda", "TipoCambio", "FormaPago", "MetodoPago",
        "CondicionesPago", "LugarExp", "NumeroCertificado", "TipoComprobante", "UUID", "FechaTimbrado")
    VALUES (
        v_guid, v_type,
        coalesce(NULLIF("Document.InsUpd"."Type_Ext", ''), v_type),
        coalesce(NULLIF("Document.InsUpd"."Type_Otro", ''), v_otro),
        NULLIF("Document.InsUpd"."IdTipoDocumento", ''),
        coalesce(NULLIF("Document.InsUpd"."Path", ''), "fnXmlValue"(m, root, ARRAY['Path'])),
        coalesce(NULLIF("Document.InsUpd"."Hash", ''), "fnXmlValue"(m, root, ARRAY['Hash'])),
        coalesce(NULLIF("fnTimestamp"("Document.InsUpd"."TimeStamp"), '0001-01-01'), NULLIF("fnTimestamp"("fnXmlValue"(m, root, ARRAY['TimeStamp'])), '0001-01-01'), now()),
        coalesce(NULLIF("Document.InsUpd"."SourceFile", ''), "fnXmlValue"(m, root, ARRAY['SourceFile', 'FileName'])),
        NULLIF("Document.InsUpd"."ApplicationType", ''),
        NULLIF("Document.InsUpd"."AggregationType", ''),
        NULLIF("Document.InsUpd"."Comment", ''),
        coalesce(NULLIF("Document.InsUpd"."MetadataEstatusApp", ''), NULLIF("Document.InsUpd"."Status", ''), "fnXmlValue"(m, root, ARRAY['Status'])),
        coalesce(NULLIF("Document.InsUpd"."ReferenceApp", ''), "fnXmlValue"(m, root, ARRAY['Reference'])),
        NULLIF("Document.InsUpd"."NotesApp", ''),
        NULLIF("Document.InsUpd"."UserResponsibleApp", ''),
        NULLIF("Document.InsUpd"."ProcessApp", ''),
        NULLIF("Document.InsUpd"."NoPaymentStatusapp", ''),
        NULLIF("Document.InsUpd"."ClaveDescripcion", ''),
        "fnXmlValue"(m, cmp, ARRAY['Version', 'version']),
        "fnXmlValue"(m, cmp, ARRAY['Serie', 'serie']),
        "fnXmlValue"(m, cmp, ARRAY['Folio', 'folio']),
        "fnTimestamp"("fnXmlValue"(m, cmp, ARRAY['Fecha', 'fecha'])),
        "fnXmlValue"(m, cmp || '/*[local-name()=''Emisor'']', ARRAY['Rfc', 'rfc']),
        "fnXmlValue"(m, cmp || '/*[local-name()=''Emisor'']', ARRAY['Nombre', 'nombre']),
        "fnXmlValue"(m, cmp || '/*[local-name()=''Receptor'']', ARRAY['Rfc', 'rfc']),
        "fnXmlValue"(m, cmp || '/*[local-name()=''Receptor'']', ARRAY['Nombre', 'nombre']),
        "fnNumeric"("fnXmlValue"(m, cmp, ARRAY['SubTotal', 'subTotal'])),
        "fnNumeric"("fnXmlValue"(m, cmp, ARRAY['Descuento', 'descuento'])),
        "fnNumeric"("fnXmlValue"(m, cmp, ARRAY['Total', 'total'])),
        "fnNumeric"("fnXmlValue"(m, cmp || '/*[local-name()=''Impuestos'']', ARRAY['TotalImpuestosRetenidos', 'totalImpuestosRetenidos'])),
        "fnXmlValue"(m, cmp, ARRAY['Moneda']),
        "fnXmlValue"(m, cmp, ARRAY['TipoCambio']),
        "fnXmlValue"(m, cmp, ARRAY['FormaPago', 'formaDePago']),
        "fnXmlValue"(m, cmp, ARRAY['MetodoPago', 'metodoDePago']),
        "fnXmlValue"(m, cmp, ARRAY['CondicionesDePago', 'condicionesDePago']),
        "fnXmlValue"(m, cmp, ARRAY['LugarExpedicion']),
        "fnXmlValue"(m, cmp, ARRAY['NoCertificado', 'noCertificado']),
        "fnXmlValue"(m, cmp, ARRAY['TipoDeComprobante', 'tipoDeComprobante']),
        upper("fnXmlValue"(m, '//*[local-name()=''TimbreFiscalDigital'']', ARRAY['UUID'])),
        "fnTimestamp"("fnXmlValue"(m, '//*[local-name()=''TimbreFiscalDigital'']', ARRAY['FechaTimbrado'])))
    ON CONFLICT ("GuidDocument") DO UPDATE SET
        "Type" = EXCLUDED."Type", "Type_Ext" = EXCLUDED."Type_Ext", "Type_Otro" = EXCLUDED."Type_Otro",
        "IdTipoDocumento" = coalesce(EXCLUDED."IdTipoDocumento", d."IdTipoDocumento"),
        "Path" = coalesce(EXCLUDED."Path", d."Path"), "Hash" = coalesce(EXCLUDED."Hash", d."Hash"),
        "TimeStamp" = EXCLUDED."TimeStamp",
        "SourceFile" = coalesce(EXCLUDED."SourceFile", d."SourceFile"),
        "ApplicationType" = coalesce(EXCLUDED."ApplicationType", d."ApplicationType"),
        "AggregationType" = coalesce(EXCLUDED."AggregationType", d."AggregationType"),
        "Comment" = coalesce(EXCLUDED."Comment", d."Comment"),
        "MetadataEstatusApp" = coalesce(EXCLUDED."MetadataEstatusApp", d."MetadataEstatusApp"),
        "ReferenceApp" = coalesce(EXCLUDED."ReferenceApp", d."ReferenceApp"),
        "NotesApp" = coalesce(EXCLUDED."NotesApp", d."NotesApp"),
        "UserResponsibleApp" = coalesce(EXCLUDED."UserResponsibleApp", d."UserResponsibleApp"),
        "ProcessApp" = coalesce(EXCLUDED."ProcessApp", d."ProcessApp"),
        "NoPaymentStatusapp" = coalesce(EXCLUDED."NoPaymentStatusapp", d."NoPaymentStatusapp"),
        "ClaveDescripcion" = coalesce(EXCLUDED."ClaveDescripcion", d."ClaveDescripcion"),
        "Version" = EXCLUDED."Version", "Serie" = EXCLUDED."Serie", "Folio" = EXCLUDED."Folio", "Fecha" = EXCLUDED."Fecha",
        "RFCEmisor" = EXCLUDED."RFCEmisor", "NombreEmisor" = EXCLUDED."NombreEmisor",
        "RFCReceptor" = EXCLUDED."RFCReceptor", "NombreReceptor" = EXCLUDED."NombreReceptor",
        "SubTotal" = EXCLUDED."SubTotal", "Descuento" = EXCLUDED."Descuento", "Total" = EXCLUDED."Total",
        "TotalImpuestosRetenidos" = EXCLUDED."TotalImpuestosRetenidos", "Moneda" = EXCLUDED."Moneda",
        "TipoCambio" = EXCLUDED."TipoCambio", "FormaPago" = EXCLUDED."FormaPago", "MetodoPago" = EXCLUDED."MetodoPago",
        "CondicionesPago" = EXCLUDED."CondicionesPago", "LugarExp" = EXCLUDED."LugarExp",
        "NumeroCertificado" = EXCLUDED."NumeroCertificado", "TipoComprobante" = EXCLUDED."TipoComprobante",
        "UUID" = EXCLUDED."UUID", "FechaTimbrado" = EXCLUDED."FechaTimbrado";

    IF xpath_exists(nom, m) OR coalesce(NULLIF("Document.InsUpd"."Period", ''), NULLIF("Document.InsUpd"."Year", ''),
            NULLIF("Document.InsUpd"."TotalPayRoll", ''), NULLIF("Document.InsUpd"."StartPeriodDate", '')) IS NOT NULL THEN
        INSERT INTO "Nomina" AS n (
            "GuidDocument", "NominaEmisorRegistroPatronal", "NominaReceptorPeriodicidadPago", "NominaReceptorNumSeguridadSocial",
            "NominaReceptorNumEmpleado", "NominaReceptorDepartamento", "ComplementoNominaFechaPago",
            "ComplementoNominaFechaInicialPago", "ComplementoNominaFechaFinalPago", "ComplementoNominaNumSeguridadSocial",
            "TotalPayRoll", "SalaryType", "Period", "Year", "StartPeriodDate", "EndPeriodDate")
        VALUES (
            v_guid,
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Emisor'']', ARRAY['RegistroPatronal']), "fnXmlValue"(m, nom, ARRAY['RegistroPatronal'])),
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Receptor'']', ARRAY['PeriodicidadPago']), "fnXmlValue"(m, nom, ARRAY['PeriodicidadPago'])),
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Receptor'']', ARRAY['NumSeguridadSocial']), "fnXmlValue"(m, nom, ARRAY['NumSeguridadSocial'])),
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Receptor'']', ARRAY['NumEmpleado']), "fnXmlValue"(m, nom, ARRAY['NumEmpleado'])),
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Receptor'']', ARRAY['Departamento']), "fnXmlValue"(m, nom, ARRAY['Departamento'])),
            "fnTimestamp"("fnXmlValue"(m, nom, ARRAY['FechaPago'])),
            "fnTimestamp"("fnXmlValue"(m, nom, ARRAY['FechaInicialPago'])),
            "fnTimestamp"("fnXmlValue"(m, nom, ARRAY['FechaFinalPago'])),
            coalesce("fnXmlValue"(m, nom || '/*[local-name()=''Receptor'']', ARRAY['NumSeguridadSocial']), "fnXmlValue"(m, nom, ARRAY['NumSeguridadSocial'])),
            NULLIF("Document.InsUpd"."TotalPayRoll", ''),
            NULLIF("Document.InsUpd"."SalaryType", ''),
            NULLIF("Document.InsUpd"."Period", ''),
            NULLIF("Document.InsUpd"."Year", ''),
            NULLIF("Document.InsUpd"."StartPeriodDate", ''),
            NULLIF("Document.InsUpd"."EndPeriodDate", ''))
        ON CONFLICT ("GuidDocument") DO UPDATE SET
            "NominaEmisorRegistroPatronal" = coalesce(EXCLUDED."NominaEmisorRegistroPatronal", n."NominaEmisorRegistroPatronal"),
            "NominaReceptorPeriodicidadPago" = coalesce(EXCLUDED."NominaReceptorPeriodicidadPago", n."NominaReceptorPeriodicidadPago"),
            "NominaReceptorNumSeguridadSocial" = coalesce(EXCLUDED."NominaReceptorNumSeguridadSocial", n."NominaReceptorNumSeguridadSocial"),
            "NominaReceptorNumEmpleado" = coalesce(EXCLUDED."NominaReceptorNumEmpleado", n."NominaReceptorNumEmpleado"),
            "NominaReceptorDepartamento" = coalesce(EXCLUDED."NominaReceptorDepartamento", n."NominaReceptorDepartamento"),
            "ComplementoNominaFechaPago" = coalesce(EXCLUDED."ComplementoNominaFechaPago", n."ComplementoNominaFechaPago"),
            "ComplementoNominaFechaInicialPago" = coalesce(EXCLUDED."ComplementoNominaFechaInicialPago", n."ComplementoNominaFechaInicialPago"),
            "ComplementoNominaFechaFinalPago" = coalesce(EXCLUDED."ComplementoNominaFechaFinalPago", n."ComplementoNominaFechaFinalPago"),
            "ComplementoNominaNumSeguridadSocial" = coalesce(EXCLUDED."ComplementoNominaNumSeguridadSocial", n."ComplementoNominaNumSeguridadSocial"),
            "TotalPayRoll" = coalesce(EXCLUDED."TotalPayRoll", n."TotalPayRoll"),
            "SalaryType" = coalesce(EXCLUDED."SalaryType", n."SalaryType"),
            "Period" = coalesce(EXCLUDED."Period", n."Period"),
            "Year" = coalesce(EXCLUDED."Year", n."Year"),
            "StartPeriodDate" = coalesce(EXCLUDED."StartPeriodDate", n."StartPeriodDate"),
            "EndPeriodDate" = coalesce(EXCLUDED."EndPeriodDate", n."EndPeriodDate");
    END IF;

    IF xpath_exists(pag, m) THEN
        INSERT INTO "Pago" AS p (
            "GuidDocument", "ComplementoPagoFormaDePago", "ComplementoPagoFechaPago", "NumOperacionPago", "MonedaPago",
            "TipoCambioPago", "MontoPago", "RfcEmisorCtaOrdPago", "CtaOrdenantePago", "RfcEmisorCtaBenPago", "CtaBeneficiarioPago")
        VALUES (
            v_guid,
            "fnXmlValue"(m, pag, ARRAY['FormaDePagoP']),
            "fnTimestamp"("fnXmlValue"(m, pag, ARRAY['FechaPago'])),
            "fnXmlValue"(m, pag, ARRAY['NumOperacion']),
            "fnXmlValue"(m, pag, ARRAY['MonedaP']),
            "fnXmlValue"(m, pag, ARRAY['TipoCambioP']),
            "fnNumeric"("fnXmlValue"(m, pag, ARRAY['Monto'])),
            "fnXmlValue"(m, pag, ARRAY['RfcEmisorCtaOrd']),
            "fnXmlValue"(m, pag, ARRAY['CtaOrdenante']),
            "fnXmlValue"(m, pag, ARRAY['RfcEmisorCtaBen']),
            "fnXmlValue"(m, pag, ARRAY['CtaBeneficiario']))
        ON CONFLICT ("GuidDocument") DO UPDATE SET
            "ComplementoPagoFormaDePago" = EXCLUDED."ComplementoPagoFormaDePago", "ComplementoPagoFechaPago" = EXCLUDED."ComplementoPagoFechaPago",
            "NumOperacionPago" = EXCLUDED."NumOperacionPago", "MonedaPago" = EXCLUDED."MonedaPago",
            "TipoCambioPago" = EXCLUDED."TipoCambioPago", "MontoPago" = EXCLUDED."MontoPago",
            "RfcEmisorCtaOrdPago" = EXCLUDED."RfcEmisorCtaOrdPago", "CtaOrdenantePago" = EXCLUDED."CtaOrdenantePago",
            "RfcEmisorCtaBenPago" = EXCLUDED."RfcEmisorCtaBenPago", "CtaBeneficiarioPago" = EXCLUDED."CtaBeneficiarioPago";
    END IF;

    IF xpath_exists(ret, m) THEN
        INSERT INTO "Retencion" AS r (
            "GuidDocument", "FechaExpRet", "FolioRetencion", "RFCReceptorRet", "NomDenRazSocRRet", "UUIDRetenciones",
            "MontoTotRetRetencion", "CveRetDesc")
        VALUES (
            v_guid,
            "fnTimestamp"("fnXmlValue"(m, ret, ARRAY['FechaExp'])),
            "fnXmlValue"(m, ret, ARRAY['FolioInt']),
            "fnXmlValue"(m, ret || '/*[local-name()=''Receptor'']/*', ARRAY['RfcR', 'RFCRecep', 'RfcRecep', 'NumRegIdTribR']),
            "fnXmlValue"(m, ret || '/*[local-name()=''Receptor'']/*', ARRAY['NomDenRazSocR']),
            upper("fnXmlValue"(m, '//*[local-name()=''TimbreFiscalDigital'']', ARRAY['UUID'])),
            "fnNumeric"("fnXmlValue"(m, ret || '/*[local-name()=''Totales'']', ARRAY['MontoTotRet', 'montoTotRet'])),
            coalesce("fnXmlValue"(m, ret, ARRAY['DescRetenc']), "fnXmlValue"(m, ret, ARRAY['CveRetenc'])))
        ON CONFLICT ("GuidDocument") DO UPDATE SET
            "FechaExpRet" = EXCLUDED."FechaExpRet", "FolioRetencion" = EXCLUDED."FolioRetencion",
            "RFCReceptorRet" = EXCLUDED."RFCReceptorRet", "NomDenRazSocRRet" = EXCLUDED."NomDenRazSocRRet",
            "UUIDRetenciones" = EXCLUDED."UUIDRetenciones", "MontoTotRetRetencion" = EXCLUDED."MontoTotRetRetencion",
            "CveRetDesc" = EXCLUDED."CveRetDesc";
    END IF;

    RETURN QUERY SELECT v_guid;
END $$;

-- A date as .NET ticks (text), the form in which GetMetadataAppNominas reads the payroll period dates
CREATE FUNCTION "fnTicks"(value text) RETURNS text
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN trim($1) ~ '^[0-9]+$' THEN trim($1)
        ELSE (extract(epoch FROM "fnTimestamp"($1)) * 10000000 + 621355968000000000)::bigint::text END;
$$;

-- Updates the application and payroll fields of a document; a field left out keeps its value
CREATE FUNCTION "Document.Update"(
    "GuidDocument" text,
    "MetadataEstatusApp" text DEFAULT NULL,
    "ReferenceApp" text DEFAULT NULL,
    "NotesApp" text DEFAULT NULL,
    "UserResponsibleApp" text DEFAULT NULL,
    "NoPaymentStatusapp" text DEFAULT NULL,
    "SourceFile" text DEFAULT NULL,
    "ProcessApp" text DEFAULT NULL,
    "StartPeriodDate" text DEFAULT NULL,
    "EndPeriodDate" text DEFAULT NULL,
    "Period" text DEFAULT NULL,
    "Year" text DEFAULT NULL,
    "TotalPayRoll" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_guid text := lower($1);
    n integer;
BEGIN
    UPDATE "Document" d SET
        "MetadataEstatusApp" = coalesce(NULLIF(trim($2), ''), CASE WHEN $2 IS NOT NULL THEN NULL ELSE d."MetadataEstatusApp" END),
        "ReferenceApp" = coalesce(NULLIF(trim($3), ''), CASE WHEN $3 IS NOT NULL THEN NULL ELSE d."ReferenceApp" END),
        "NotesApp" = coalesce(NULLIF(trim($4), ''), CASE WHEN $4 IS NOT NULL THEN NULL ELSE d."NotesApp" END),
        "UserResponsibleApp" = coalesce(NULLIF(trim($5), ''), CASE WHEN $5 IS NOT NULL THEN NULL ELSE d."UserResponsibleApp" END),
        "NoPaymentStatusapp" = coalesce(NULLIF(trim($6), ''), CASE WHEN $6 IS NOT NULL THEN NULL ELSE d."NoPaymentStatusapp" END),
        "SourceFile" = coalesce(NULLIF(trim($7), ''), CASE WHEN $7 IS NOT NULL THEN NULL ELSE d."SourceFile" END),
        "ProcessApp" = coalesce(NULLIF(trim($8), ''), CASE WHEN $8 IS NOT NULL THEN NULL ELSE d."ProcessApp" END)
    WHERE d."GuidDocument" = v_guid;
    GET DIAGNOSTICS n = ROW_COUNT;
    IF n > 0 AND coalesce($9, $10, $11, $12, $13) IS NOT NULL THEN
        INSERT INTO "Nomina" AS p ("GuidDocument", "StartPeriodDate", "EndPeriodDate", "Period", "Year", "TotalPayRoll")
        VALUES (v_guid, "fnTicks"($9), "fnTicks"($10), $11, $12, $13)
        ON CONFLICT ("GuidDocument") DO UPDATE SET
            "StartPeriodDate" = coalesce(EXCLUDED."StartPeriodDate", p."StartPeriodDate"),
            "EndPeriodDate" = coalesce(EXCLUDED."EndPeriodDate", p."EndPeriodDate"),
            "Period" = coalesce(EXCLUDED."Period", p."Period"),
            "Year" = coalesce(EXCLUDED."Year", p."Year"),
            "TotalPayRoll" = coalesce(EXCLUDED."TotalPayRoll", p."TotalPayRoll");
    END IF;
    RETURN QUERY SELECT n;
END $$;

-- Removes a document's metadata, its status, payroll, payment, retention and declaration rows and its references
CREATE FUNCTION "DocumentoCFDI.Delete"("puGuidDocument" text, "pbDeleteDocument" boolean DEFAULT true)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_guid text := lower($1);
    n integer;
BEGIN
    DELETE FROM "Document" d WHERE d."GuidDocument" = v_guid;
    GET DIAGNOSTICS n = ROW_COUNT;
    IF coalesce($2, true) THEN
        DELETE FROM "Nomina" t WHERE t."GuidDocument" = v_guid;
        DELETE FROM "Pago" t WHERE t."GuidDocument" = v_guid;
        DELETE FROM "Retencion" t WHERE t."GuidDocument" = v_guid;
        DELETE FROM "Declaracion" t WHERE t."GuidDocument" = v_guid;
        DELETE FROM "DocumentStatus" t WHERE t."GuidDocument" = v_guid;
        DELETE FROM "Certificado" t WHERE t."GuidCertificate" = v_guid;
        DELETE FROM "Expediente" t WHERE t."Guid_Exp" = v_guid OR t."Guid_Rel" = v_guid;
    END IF;
    RETURN QUERY SELECT n;
END $$;

-- Document status (the functions that a caller runs on each metadata schema in turn, until one answers,
-- answer with no row when the document is not in this schema)

CREATE FUNCTION "spGetDocumentStatus"("GuidDocument" text)
RETURNS SETOF "DocumentStatus"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT s.* FROM "DocumentStatus" s WHERE s."GuidDocument" = lower($1);
$$;

-- A status left out (an error saved alone) keeps the status saved before, or 0
CREATE FUNCTION "spAddDocumentStatus"("GuidDocument" text, "IdError" text DEFAULT NULL,
    "ErrorDescription" text DEFAULT NULL, "Status" integer DEFAULT NULL)
RETURNS SETOF "DocumentStatus"
LANGUAGE sql SET search_path FROM CURRENT AS $$
    INSERT INTO "DocumentStatus" AS s ("GuidDocument", "Status", "IdError", "ErrorDescription", "TimeStamp")
    VALUES (lower($1), coalesce($4, 0), $2, $3, now())
    ON CONFLICT ("GuidDocument") DO UPDATE SET
        "Status" = coalesce($4, s."Status"), "IdError" = EXCLUDED."IdError",
        "ErrorDescription" = EXCLUDED."ErrorDescription", "TimeStamp" = now()
    RETURNING s.*;
$$;

CREATE FUNCTION "spDelDocumentStatus"("GuidDocument" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH d AS (DELETE FROM "DocumentStatus" s WHERE s."GuidDocument" = lower($1) RETURNING 1)
    SELECT count(*)::int FROM d HAVING count(*) > 0;
$$;

-- References

-- Links Guid_Pertenece (Guid_Exp) to Guid_Relacionado (Guid_Rel). Type_Exp is the type of the
-- document Guid_Pertenece, looked up in the company's metadata schemas, or TypeExpForce when ForceExp is 1.
-- The reference is written to both metadata schemas of the company, so that a query on either joins it.
CREATE FUNCTION "Reference.InsUpd"("Guid_Relacionado" text, "Guid_Pertenece" text, "ApplicationType" text DEFAULT NULL,
    "Comment" text DEFAULT NULL, "TimeStamp" timestamp DEFAULT NULL, "ForceExp" integer DEFAULT 0, "TypeExpForce" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_type text;
    s text;
    v_flag text;
BEGIN
    IF NULLIF(trim($1), '') IS NULL OR NULLIF(trim($2), '') IS NULL THEN
        RAISE EXCEPTION 'Both documents of a reference are required';
    END IF;
    FOREACH s IN ARRAY "fnMetadataSchemas"() LOOP
        IF v_type IS NULL THEN
            EXECUTE format('SELECT d."Type" FROM %I."Document" d WHERE d."GuidDocument" = lower($1)', s) INTO v_type USING $2;
        END IF;
    END LOOP;
    IF coalesce($6, 0) = 1 AND NULLIF($7, '') IS NOT NULL THEN
        v_type := $7;
    END IF;
    IF v_type IS NULL THEN
        RAISE EXCEPTION 'Document % does not exist', $2;
    END IF;
    v_flag := CASE $3 WHEN 'Contabilidad' THEN 'IsAsoContabilidad' WHEN 'Bancos' THEN 'IsAsoBancos'
                      WHEN 'Comercial' THEN 'IsAsoComercial' END;
    FOREACH s IN ARRAY "fnMetadataSchemas"() LOOP
        EXECUTE format('INSERT INTO %I."Expediente" AS e ("Guid_Exp", "Guid_Rel", "Type_Exp", "ApplicationType_Exp", "Comment_Exp", "TimeStamp_Exp")
            VALUES (lower($1), lower($2), $3, coalesce($4, ''''), $5, coalesce($6, now()))
            ON CONFLICT ("Guid_Exp", "Guid_Rel", "ApplicationType_Exp") DO UPDATE SET
                "Type_Exp" = EXCLUDED."Type_Exp", "Comment_Exp" = EXCLUDED."Comment_Exp", "TimeStamp_Exp" = EXCLUDED."TimeStamp_Exp"', s)
            USING $2, $1, v_type, $3, $4, $5;
        IF v_flag IS NOT NULL THEN
            EXECUTE format('UPDATE %I."Document" d SET %I = 1 WHERE d."GuidDocument" = lower($1)', s, v_flag) USING $2;
        END IF;
    END LOOP;
    RETURN QUERY SELECT 1;
END $$;

-- Removes the references to pGuidDocument (Guid_Rel) from the documents listed in RelatedGuidDocuments
-- (Guid_Exp, comma separated), or from every document when none is listed, of ApplicationType only when
-- one is given; in both metadata schemas
CREATE FUNCTION "Reference.Delete"("pGuidDocument" text, "RelatedGuidDocuments" text DEFAULT NULL, "ApplicationType" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_list text[];
    n integer;
    total integer := 0;
    s text;
BEGIN
    SELECT array_agg(lower(trim(both ' ''' FROM x))) INTO v_list
    FROM unnest(string_to_array(coalesce($2, ''), ',')) x WHERE trim(both ' ''' FROM x) <> '';
    FOREACH s IN ARRAY "fnMetadataSchemas"() LOOP
        EXECUTE format('DELETE FROM %I."Expediente" e WHERE e."Guid_Rel" = lower($1) AND ($2 IS NULL OR e."Guid_Exp" = ANY ($2))
            AND ($3 IS NULL OR e."ApplicationType_Exp" = $3)', s)
            USING $1, v_list, $3;
        GET DIAGNOSTICS n = ROW_COUNT;
        IF s = current_schema() THEN
            total := n;
        END IF;
        EXECUTE format('UPDATE %1$I."Document" d SET
            "IsAsoContabilidad" = CASE WHEN EXISTS (SELECT 1 FROM %1$I."Expediente" e WHERE e."Guid_Exp" = d."GuidDocument" AND e."ApplicationType_Exp" = ''Contabilidad'') THEN 1 ELSE 0 END,
            "IsAsoBancos" = CASE WHEN EXISTS (SELECT 1 FROM %1$I."Expediente" e WHERE e."Guid_Exp" = d."GuidDocument" AND e."ApplicationType_Exp" = ''Bancos'') THEN 1 ELSE 0 END,
            "IsAsoComercial" = CASE WHEN EXISTS (SELECT 1 FROM %1$I."Expediente" e WHERE e."Guid_Exp" = d."GuidDocument" AND e."ApplicationType_Exp" = ''Comercial'') THEN 1 ELSE 0 END
            WHERE d."IsAsoContabilidad" + d."IsAsoBancos" + d."IsAsoComercial" > 0', s);
    END LOOP;
    RETURN QUERY SELECT total;
END $$;

-- Declarations

CREATE FUNCTION "Declaracion.InsUp"("GuidDocument" text, "EmisionDateDeclaracion" timestamp DEFAULT NULL,
    "OperationNum" text DEFAULT NULL, "PdfAcknowledgmentGuid" text DEFAULT NULL, "XmlAcknowledgmentGuid" text DEFAULT NULL,
    "PeriodDesc" text DEFAULT NULL, "FileName" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    INSERT INTO "Declaracion" AS d ("GuidDocument", "EmisionDateDec", "OperationNumDeclaracion",
        "PdfAcknowledgementGuidDeclaracion", "XmlAcknowledgementGuidDeclaracion", "PeriodDescDeclaracion", "FileNameDeclaracion")
    VALUES (lower($1), $2, $3, $4, $5, $6, $7)
    ON CONFLICT ("GuidDocument") DO UPDATE SET
        "EmisionDateDec" = coalesce(EXCLUDED."EmisionDateDec", d."EmisionDateDec"),
        "OperationNumDeclaracion" = coalesce(EXCLUDED."OperationNumDeclaracion", d."OperationNumDeclaracion"),
        "PdfAcknowledgementGuidDeclaracion" = coalesce(EXCLUDED."PdfAcknowledgementGuidDeclaracion", d."PdfAcknowledgementGuidDeclaracion"),
        "XmlAcknowledgementGuidDeclaracion" = coalesce(EXCLUDED."XmlAcknowledgementGuidDeclaracion", d."XmlAcknowledgementGuidDeclaracion"),
        "PeriodDescDeclaracion" = coalesce(EXCLUDED."PeriodDescDeclaracion", d."PeriodDescDeclaracion"),
        "FileNameDeclaracion" = coalesce(EXCLUDED."FileNameDeclaracion", d."FileNameDeclaracion");
    SELECT 1;
$$;

CREATE FUNCTION "Declaracion.Del"("GuidDocument" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH d AS (DELETE FROM "Declaracion" t WHERE t."GuidDocument" = lower($1) RETURNING 1)
    SELECT count(*)::int FROM d HAVING count(*) > 0;
$$;

-- Certificates (CSD) of the company; stored with the other documents. Returns the certificate's guid.
CREATE FUNCTION "PrivateCertificate.InsUpd"("GuidDocument" text, "LlavePublica" text DEFAULT NULL, "LlavePrivada" text DEFAULT NULL,
    "NumeroSerie" text DEFAULT NULL, "FechaInicial" timestamp DEFAULT NULL, "FechaFinal" timestamp DEFAULT NULL,
    "SubjectName" text DEFAULT NULL, "IssuerName" text DEFAULT NULL, "ActualCSDStatus" text DEFAULT NULL, "IsTesting" boolean DEFAULT false)
RETURNS TABLE ("Result" text)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
BEGIN
    IF "fnIsDocumentSchema"() THEN
        RETURN;
    END IF;
    INSERT INTO "Certificado" AS c ("GuidCertificate", "LlavePublica", "LlavePrivada", "DocumentCertificadoNumSerieCert",
        "Fecha_InicialCert", "Fecha_FinalCert", "SubjectName", "IssuerName", "ActualCSDStatus", "EsCertificadoPrueba")
    VALUES (lower($1), $2, $3, $4, $5, $6, $7, $8, $9, coalesce($10, false))
    ON CONFLICT ("GuidCertificate") DO UPDATE SET
        "LlavePublica" = EXCLUDED."LlavePublica", "LlavePrivada" = EXCLUDED."LlavePrivada",
        "DocumentCertificadoNumSerieCert" = EXCLUDED."DocumentCertificadoNumSerieCert",
        "Fecha_InicialCert" = EXCLUDED."Fecha_InicialCert", "Fecha_FinalCert" = EXCLUDED."Fecha_FinalCert",
        "SubjectName" = EXCLUDED."SubjectName", "IssuerName" = EXCLUDED."IssuerName",
        "ActualCSDStatus" = EXCLUDED."ActualCSDStatus", "EsCertificadoPrueba" = EXCLUDED."EsCertificadoPrueba";
    RETURN QUERY SELECT lower($1);
END $$;
