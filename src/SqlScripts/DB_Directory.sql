-- Directory of the company storages (the SQL Server databases DB_Directory and MASTER),
-- one PostgreSQL schema each. Applied by db/setup.sh; safe to apply again.

SET client_min_messages = warning;

CREATE SCHEMA IF NOT EXISTS "DB_Directory";
CREATE SCHEMA IF NOT EXISTS "MASTER";

DO $$
DECLARE f regprocedure;
BEGIN
    FOR f IN SELECT p.oid FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
             WHERE n.nspname IN ('DB_Directory', 'MASTER')
    LOOP
        EXECUTE 'DROP FUNCTION ' || f::text;
    END LOOP;
END $$;

SET search_path = "DB_Directory";

CREATE TABLE IF NOT EXISTS "Company" (
    "GuidCompany" text PRIMARY KEY,
    "NombreEmpresa" text,
    "RFC" text,
    "Alias" text,
    "Version" text,
    "Accesibility" text NOT NULL DEFAULT '0',
    "Syncronized" timestamp,
    "TimeStamp" timestamp,
    "CompanyPath" text,
    "GuidOwner" text,
    "DB_DocumentsMetadata" text,
    "DB_DocumentsContent" text,
    "DB_OthersMetadata" text,
    "DB_OthersContent" text,
    "MaxSizeDBMB" integer,
    "MaxSizeLogDB" integer
);

CREATE TABLE IF NOT EXISTS "SecurityMember" (
    "GuidCompany" text NOT NULL,
    "GuidOwner" text NOT NULL,
    "ApplicationType" text NOT NULL,
    "MemberType" text,
    "Read" boolean NOT NULL DEFAULT false,
    "Write" boolean NOT NULL DEFAULT false,
    PRIMARY KEY ("GuidCompany", "GuidOwner", "ApplicationType")
);

CREATE TABLE IF NOT EXISTS "PublicCertificate" (
    "NumeroSerie" text PRIMARY KEY,
    "GuidDocument" text,
    "LlavePublica" text,
    "FechaInicial" timestamp,
    "FechaFinal" timestamp,
    "SubjectName" text,
    "IssuerName" text,
    "IsTesting" boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS "ProcessControl" (
    "GuidCompany" text NOT NULL,
    "GuidControl" text NOT NULL,
    "ID_Process" integer,
    "Percentage" integer,
    "ProcessDescription" text,
    "StatusProcess" text,
    "TimeStamp" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("GuidCompany", "GuidControl")
);

CREATE TABLE IF NOT EXISTS "MergeProcess" (
    "GuidProcess" text PRIMARY KEY,
    "GuidMigrateProcess" text,
    "GuidCompanySource" text,
    "GuidCompanyDestination" text,
    "Step" text,
    "Progress" integer NOT NULL DEFAULT 0,
    "StatusProc" text,
    "Finished" boolean NOT NULL DEFAULT false,
    "TimeStamp" timestamp NOT NULL DEFAULT now()
);

-- Query mapping of DB_Directory (read by DigitalStorage.SQL.QM.DictionaryMapContext)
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
INSERT INTO "QueryTable" VALUES ('PublicCertificate', 'NumeroSerie', 1) ON CONFLICT DO NOTHING;
INSERT INTO "QueryAlias" VALUES
    ('NumSerieCert', 'PublicCertificate', 'NumeroSerie'),
    ('Fecha_InicialCert', 'PublicCertificate', 'FechaInicial'),
    ('Fecha_FinalCert', 'PublicCertificate', 'FechaFinal'),
    ('EsCertificadoPrueba', 'PublicCertificate', 'IsTesting')
ON CONFLICT DO NOTHING;

-- Company rows

CREATE FUNCTION "spGetCompanyInfo"("pGuid" text)
RETURNS SETOF "Company"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT c.*
    FROM "Company" c
    WHERE lower(c."GuidCompany") = lower($1);
$$;

CREATE FUNCTION "spGetAllCompanyInfo"("pGuid" text DEFAULT NULL, "ExistData" integer DEFAULT NULL)
RETURNS SETOF "Company"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT c.*
    FROM "Company" c
    WHERE ($1 IS NULL OR $1 = '' OR lower(c."GuidCompany") = lower($1))
      AND (coalesce($2, 0) = 0 OR EXISTS (SELECT 1 FROM pg_namespace n WHERE n.nspname = c."DB_DocumentsMetadata"))
    ORDER BY c."GuidCompany";
$$;

CREATE FUNCTION "spGetDD_semaphore"()
RETURNS SETOF "Company"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT * FROM "spGetAllCompanyInfo"(NULL, NULL);
$$;

CREATE FUNCTION "spGetDD"("pGuid" text)
RETURNS SETOF "Company"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT c.* FROM "Company" c WHERE lower(c."GuidCompany") = lower($1);
$$;

-- 1 when the company's row and its four schemas exist
CREATE FUNCTION "spGetCurrentStorage"("GuidCompany" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM "Company" c
        WHERE lower(c."GuidCompany") = lower($1)
          AND (SELECT count(*) FROM pg_namespace n
               WHERE n.nspname IN (c."DB_DocumentsMetadata", c."DB_DocumentsContent", c."DB_OthersMetadata", c."DB_OthersContent")) = 4)
    THEN 1 ELSE 0 END;
$$;

-- Creates or updates the company's row; a new company gets its four schemas.
CREATE FUNCTION "IndexMetadata.Ins"(
    "GuidCompany" text,
    "Version" text DEFAULT NULL,
    "NombreEmpresa" text DEFAULT NULL,
    "DB_DocumentsMetadata" text DEFAULT NULL,
    "DB_DocumentsContent" text DEFAULT NULL,
    "DB_OthersMetadata" text DEFAULT NULL,
    "DB_OthersContent" text DEFAULT NULL,
    "Syncronized" timestamp DEFAULT NULL,
    "Accesibility" text DEFAULT NULL,
    "TimeStamp" timestamp DEFAULT NULL,
    "Alias" text DEFAULT NULL,
    "RFC" text DEFAULT NULL,
    "CompanyPath" text DEFAULT NULL,
    "GuidOwner" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_guid text := $1;
    v_new boolean;
BEGIN
    IF v_guid IS NULL OR v_guid = '' THEN
        RAISE EXCEPTION 'GuidCompany is required';
    END IF;
    v_new := NOT EXISTS (SELECT 1 FROM "Company" c WHERE lower(c."GuidCompany") = lower(v_guid));
    IF v_new THEN
        INSERT INTO "Company" AS c ("GuidCompany", "NombreEmpresa", "RFC", "Alias", "Version", "Accesibility",
            "Syncronized", "TimeStamp", "CompanyPath", "GuidOwner",
            "DB_DocumentsMetadata", "DB_DocumentsContent", "DB_OthersMetadata", "DB_OthersContent")
        VALUES (v_guid, $3, NULLIF($12, ''), $11, $2, coalesce(NULLIF($9, ''), '0'), $8, coalesce($10, now()), $13, $14,
            coalesce(NULLIF($4, ''), format('document_%s_metadata', v_guid)),
            coalesce(NULLIF($5, ''), format('document_%s_content', v_guid)),
            coalesce(NULLIF($6, ''), format('other_%s_metadata', v_guid)),
            coalesce(NULLIF($7, ''), format('other_%s_content', v_guid)));
        PERFORM "MASTER"."spCreateSchema"(v_guid, NULL, NULL);
    ELSE
        UPDATE "Company" c SET
            "NombreEmpresa" = coalesce($3, c."NombreEmpresa"),
            "RFC" = coalesce(NULLIF($12, ''), c."RFC"),
            "Alias" = coalesce($11, c."Alias"),
            "Version" = coalesce($2, c."Version"),
            "Accesibility" = coalesce(NULLIF($9, ''), c."Accesibility"),
            "Syncronized" = coalesce($8, c."Syncronized"),
            "TimeStamp" = coalesce($10, c."TimeStamp"),
            "CompanyPath" = coalesce($13, c."CompanyPath"),
            "GuidOwner" = coalesce($14, c."GuidOwner"),
            "DB_DocumentsMetadata" = coalesce(NULLIF($4, ''), c."DB_DocumentsMetadata"),
            "DB_DocumentsContent" = coalesce(NULLIF($5, ''), c."DB_DocumentsContent"),
            "DB_OthersMetadata" = coalesce(NULLIF($6, ''), c."DB_OthersMetadata"),
            "DB_OthersContent" = coalesce(NULLIF($7, ''), c."DB_OthersContent")
        WHERE lower(c."GuidCompany") = lower(v_guid);
    END IF;
    RETURN QUERY SELECT 1;
END $$;

-- Drops the company's schemas and removes its rows
CREATE FUNCTION "Index.Delete"("GuidCompany" text)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    r record;
    s text;
BEGIN
    PERFORM set_config('client_min_messages', 'warning', true);
    FOR r IN SELECT * FROM "Company" c WHERE lower(c."GuidCompany") = lower($1) LOOP
        FOREACH s IN ARRAY ARRAY[r."DB_DocumentsMetadata", r."DB_DocumentsContent", r."DB_OthersMetadata", r."DB_OthersContent"] LOOP
            IF s IS NOT NULL THEN
                EXECUTE format('DROP SCHEMA IF EXISTS %I CASCADE', s);
            END IF;
        END LOOP;
        DELETE FROM "SecurityMember" m WHERE lower(m."GuidCompany") = lower(r."GuidCompany");
        DELETE FROM "ProcessControl" p WHERE lower(p."GuidCompany") = lower(r."GuidCompany");
        DELETE FROM "Company" c WHERE c."GuidCompany" = r."GuidCompany";
        RETURN QUERY SELECT 1;
        RETURN;
    END LOOP;
    RETURN QUERY SELECT 0;
END $$;

-- One row per database of the company: its name and 1 when its template is applied
CREATE FUNCTION "spValidateDatabases"("GuidCompany" text, "ValidateDB" integer DEFAULT 1)
RETURNS TABLE ("DatabaseName" text, "Exists" integer)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT d.name,
           CASE WHEN EXISTS (SELECT 1 FROM information_schema.tables t
                             WHERE t.table_schema = d.name AND t.table_name = d.tbl) THEN 1 ELSE 0 END
    FROM (SELECT coalesce(c."DB_DocumentsMetadata", format('document_%s_metadata', $1)) AS name, 'Document' AS tbl, 1 AS ord
          FROM (SELECT 1) x LEFT JOIN "Company" c ON lower(c."GuidCompany") = lower($1)
          UNION ALL
          SELECT coalesce(c."DB_DocumentsContent", format('document_%s_content', $1)), 'Content', 2
          FROM (SELECT 1) x LEFT JOIN "Company" c ON lower(c."GuidCompany") = lower($1)
          UNION ALL
          SELECT coalesce(c."DB_OthersMetadata", format('other_%s_metadata', $1)), 'Document', 3
          FROM (SELECT 1) x LEFT JOIN "Company" c ON lower(c."GuidCompany") = lower($1)
          UNION ALL
          SELECT coalesce(c."DB_OthersContent", format('other_%s_content', $1)), 'Content', 4
          FROM (SELECT 1) x LEFT JOIN "Company" c ON lower(c."GuidCompany") = lower($1)) d
    ORDER BY d.ord;
$$;

-- Number of documents of the company (its content rows) and of its metadata rows
CREATE FUNCTION "spGetIndexInfoDocuments"("GuidCompany" text)
RETURNS TABLE ("DOCUMENT_CONTENT" integer, "DOCUMENT_METADATA" integer)
LANGUAGE plpgsql STABLE SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    r record;
    n_content integer := 0;
    n_metadata integer := 0;
    n integer;
    s text;
BEGIN
    SELECT * INTO r FROM "Company" c WHERE lower(c."GuidCompany") = lower($1);
    IF NOT FOUND THEN
        RETURN;
    END IF;
    FOREACH s IN ARRAY ARRAY[r."DB_DocumentsContent", r."DB_OthersContent"] LOOP
        IF to_regclass(format('%I."Content"', s)) IS NOT NULL THEN
            EXECUTE format('SELECT count(*)::int FROM %I."Content"', s) INTO n;
            n_content := n_content + n;
        END IF;
    END LOOP;
    FOREACH s IN ARRAY ARRAY[r."DB_DocumentsMetadata", r."DB_OthersMetadata"] LOOP
        IF to_regclass(format('%I."Document"', s)) IS NOT NULL THEN
            EXECUTE format('SELECT count(*)::int FROM %I."Document"', s) INTO n;
            n_metadata := n_metadata + n;
        END IF;
    END LOOP;
    RETURN QUERY SELECT n_content, n_metadata;
END $$;

-- Owners

CREATE FUNCTION "spGetOwnersByCompany"("GuidCompany" text)
RETURNS TABLE ("GuidOwner" text, "ApplicationType" text, "MemberType" text, "Read" integer, "Write" integer)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT m."GuidOwner", m."ApplicationType", m."MemberType", m."Read"::int, m."Write"::int
    FROM "SecurityMember" m
    WHERE lower(m."GuidCompany") = lower($1)
    ORDER BY m."GuidOwner", m."ApplicationType";
$$;

CREATE FUNCTION "IndexSecurityMember.Ins"("GuidOwner" text, "GuidCompany" text, "ApplicationType" text,
    "MemberType" text DEFAULT NULL, "Read" boolean DEFAULT false, "Write" boolean DEFAULT false)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_company text;
BEGIN
    SELECT c."GuidCompany" INTO v_company FROM "Company" c WHERE lower(c."GuidCompany") = lower($2);
    IF v_company IS NULL THEN
        RAISE EXCEPTION 'Company % does not exist', $2;
    END IF;
    INSERT INTO "SecurityMember" AS m ("GuidCompany", "GuidOwner", "ApplicationType", "MemberType", "Read", "Write")
    VALUES (v_company, $1, $3, $4, coalesce($5, false), coalesce($6, false))
    ON CONFLICT ("GuidCompany", "GuidOwner", "ApplicationType") DO UPDATE
        SET "MemberType" = EXCLUDED."MemberType", "Read" = EXCLUDED."Read", "Write" = EXCLUDED."Write";
    RETURN QUERY SELECT 1;
END $$;

CREATE FUNCTION "SecurityMember.Delete"("GuidOwner" text, "GuidCompany" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH d AS (
        DELETE FROM "SecurityMember" m
        WHERE m."GuidOwner" = $1 AND lower(m."GuidCompany") = lower($2)
        RETURNING 1)
    SELECT count(*)::int FROM d;
$$;

-- Public certificates

CREATE FUNCTION "Certificate.InsUpd"("GuidDocument" text, "LlavePublica" text, "NumeroSerie" text,
    "FechaInicial" timestamp, "FechaFinal" timestamp, "SubjectName" text, "IssuerName" text, "IsTesting" boolean DEFAULT false)
RETURNS TABLE ("Result" text)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    INSERT INTO "PublicCertificate" AS p ("NumeroSerie", "GuidDocument", "LlavePublica", "FechaInicial", "FechaFinal",
        "SubjectName", "IssuerName", "IsTesting")
    VALUES ($3, $1, $2, $4, $5, $6, $7, coalesce($8, false))
    ON CONFLICT ("NumeroSerie") DO UPDATE SET
        "GuidDocument" = EXCLUDED."GuidDocument", "LlavePublica" = EXCLUDED."LlavePublica",
        "FechaInicial" = EXCLUDED."FechaInicial", "FechaFinal" = EXCLUDED."FechaFinal",
        "SubjectName" = EXCLUDED."SubjectName", "IssuerName" = EXCLUDED."IssuerName", "IsTesting" = EXCLUDED."IsTesting"
    RETURNING p."NumeroSerie";
$$;

-- Criteria: a condition over the columns of PublicCertificate, e.g. NumeroSerie='0001'
CREATE FUNCTION "spGetPublicCertificate"("Criteria" text DEFAULT NULL)
RETURNS TABLE ("NumeroSerie" text, "GuidDocument" text, "LlavePublica" text, "FechaInicial" timestamp,
               "FechaFinal" timestamp, "SubjectName" text, "IssuerName" text, "IsTesting" boolean)
LANGUAGE plpgsql STABLE SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    v_where text := coalesce(NULLIF(trim($1), ''), 'true');
BEGIN
    v_where := regexp_replace(v_where,
        '\m(NumeroSerie|GuidDocument|LlavePublica|FechaInicial|FechaFinal|SubjectName|IssuerName|IsTesting)\M', '"\1"', 'g');
    RETURN QUERY EXECUTE 'SELECT p."NumeroSerie", p."GuidDocument", p."LlavePublica", p."FechaInicial", p."FechaFinal",
        p."SubjectName", p."IssuerName", p."IsTesting" FROM "PublicCertificate" p WHERE ' || v_where;
END $$;

-- Progress of the processes (restore, merge)

CREATE FUNCTION "spProcessMonitor"("GuidCompany" text, "GuidControl" text, "Percentage" integer DEFAULT 0,
    "ID_Process" integer DEFAULT NULL, "ProcessDescription" text DEFAULT NULL, "StatusProcess" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    INSERT INTO "ProcessControl" AS p ("GuidCompany", "GuidControl", "ID_Process", "Percentage", "ProcessDescription", "StatusProcess", "TimeStamp")
    VALUES ($1, $2, $4, $3, $5, $6, now())
    ON CONFLICT ("GuidCompany", "GuidControl") DO UPDATE SET
        "ID_Process" = EXCLUDED."ID_Process", "Percentage" = EXCLUDED."Percentage",
        "ProcessDescription" = EXCLUDED."ProcessDescription", "StatusProcess" = EXCLUDED."StatusProcess", "TimeStamp" = now();
    SELECT 1;
$$;

CREATE FUNCTION "spDelProcessControl"("GuidCompany" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH d AS (DELETE FROM "ProcessControl" p WHERE lower(p."GuidCompany") = lower($1) RETURNING 1)
    SELECT count(*)::int FROM d;
$$;

CREATE FUNCTION "spGetProcessMonitor"("GuidControl" text)
RETURNS TABLE ("Percentage" integer, "Description" text, "StatusProcess" text, "ID_Process" integer, "TimeStamp" timestamp)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT p."Percentage", p."ProcessDescription", p."StatusProcess", p."ID_Process", p."TimeStamp"
    FROM "ProcessControl" p WHERE p."GuidControl" = $1
    UNION ALL -- a merge's progress (SPUpdProgress, spMerge*)
    SELECT m."Progress", m."StatusProc", m."Step", NULL, m."TimeStamp"
    FROM "MergeProcess" m WHERE m."GuidProcess" = $1
    ORDER BY 5 DESC;
$$;

-- Backup and restore of a company schema: one row per table, its rows as a JSON array
CREATE FUNCTION "spBackupSchema"("SchemaName" text)
RETURNS TABLE ("TableName" text, "RowsJson" text)
LANGUAGE plpgsql STABLE SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    t text;
    j text;
BEGIN
    FOR t IN SELECT s.table_name::text FROM information_schema.tables s
             WHERE s.table_schema = $1 AND s.table_type = 'BASE TABLE' AND s.table_name NOT IN ('QueryTable', 'QueryAlias')
             ORDER BY s.table_name
    LOOP
        EXECUTE format('SELECT coalesce(json_agg(r), ''[]'')::text FROM %I.%I r', $1, t) INTO j;
        RETURN QUERY SELECT t, j;
    END LOOP;
END $$;

CREATE FUNCTION "spClearSchema"("SchemaName" text)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    t text;
BEGIN
    FOR t IN SELECT s.table_name::text FROM information_schema.tables s
             WHERE s.table_schema = $1 AND s.table_type = 'BASE TABLE' AND s.table_name NOT IN ('QueryTable', 'QueryAlias')
    LOOP
        EXECUTE format('DELETE FROM %I.%I', $1, t);
    END LOOP;
    RETURN QUERY SELECT 1;
END $$;

CREATE FUNCTION "spRestoreTable"("SchemaName" text, "TableName" text, "RowsJson" text)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    n integer;
BEGIN
    IF to_regclass(format('%I.%I', $1, $2)) IS NULL OR $2 IN ('QueryTable', 'QueryAlias') THEN
        RETURN QUERY SELECT 0;
        RETURN;
    END IF;
    EXECUTE format('INSERT INTO %I.%I SELECT * FROM json_populate_recordset(NULL::%I.%I, $1::json) ON CONFLICT DO NOTHING', $1, $2, $1, $2)
        USING coalesce(NULLIF($3, ''), '[]');
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT n;
END $$;

-- Copies every row of the tables of one schema into the same tables of another
CREATE FUNCTION "spBulkInsertByRestore"("DestinationDB" text, "SourceDB" text, "ShowLog" bigint DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    t record;
    cols text;
    n integer;
    total integer := 0;
BEGIN
    FOR t IN SELECT s.table_name FROM information_schema.tables s
             WHERE s.table_schema = $2 AND s.table_type = 'BASE TABLE'
               AND s.table_name NOT IN ('QueryTable', 'QueryAlias')
               AND EXISTS (SELECT 1 FROM information_schema.tables d WHERE d.table_schema = $1 AND d.table_name = s.table_name)
    LOOP
        SELECT string_agg(quote_ident(c.column_name), ', ' ORDER BY c.ordinal_position) INTO cols
        FROM information_schema.columns c
        WHERE c.table_schema = $2 AND c.table_name = t.table_name
          AND EXISTS (SELECT 1 FROM information_schema.columns d
                      WHERE d.table_schema = $1 AND d.table_name = t.table_name AND d.column_name = c.column_name);
        EXECUTE format('INSERT INTO %I.%I (%s) SELECT %s FROM %I.%I ON CONFLICT DO NOTHING',
                       $1, t.table_name, cols, cols, $2, t.table_name);
        GET DIAGNOSTICS n = ROW_COUNT;
        total := total + n;
    END LOOP;
    RETURN QUERY SELECT 1; -- 1 on success, as its callers read it
END $$;

-- Merge of one company's documents into another (IndexMerger): one row per process in "MergeProcess"

-- Copies the rows of the given tables of one schema into another; overwrite replaces the rows with the same key
CREATE FUNCTION "fnMergeCopy"("SourceSchema" text, "DestinationSchema" text, "Tables" text[], "Overwrite" boolean)
RETURNS integer
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
DECLARE
    t text;
    cols text;
    keys text;
    n integer;
    total integer := 0;
BEGIN
    FOREACH t IN ARRAY $3 LOOP
        IF to_regclass(format('%I.%I', $1, t)) IS NULL OR to_regclass(format('%I.%I', $2, t)) IS NULL THEN
            CONTINUE;
        END IF;
        SELECT string_agg(quote_ident(c.column_name), ', ' ORDER BY c.ordinal_position) INTO cols
        FROM information_schema.columns c WHERE c.table_schema = $2 AND c.table_name = t
          AND EXISTS (SELECT 1 FROM information_schema.columns x WHERE x.table_schema = $1 AND x.table_name = t AND x.column_name = c.column_name);
        IF $4 THEN
            SELECT string_agg(format('d.%1$I = s.%1$I', k.column_name), ' AND ') INTO keys
            FROM information_schema.table_constraints tc
            JOIN information_schema.key_column_usage k ON k.constraint_name = tc.constraint_name AND k.table_schema = tc.table_schema
            WHERE tc.table_schema = $2 AND tc.table_name = t AND tc.constraint_type = 'PRIMARY KEY';
            IF keys IS NOT NULL THEN
                EXECUTE format('DELETE FROM %I.%I d USING %I.%I s WHERE %s', $2, t, $1, t, keys);
            END IF;
        END IF;
        EXECUTE format('INSERT INTO %I.%I (%s) SELECT %s FROM %I.%I ON CONFLICT DO NOTHING', $2, t, cols, cols, $1, t);
        GET DIAGNOSTICS n = ROW_COUNT;
        total := total + n;
    END LOOP;
    RETURN total;
END $$;

-- 1 when no other merge is running
CREATE FUNCTION "spMergeCheckToContinue"()
RETURNS TABLE ("Result" integer)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM "MergeProcess" m WHERE NOT m."Finished" AND m."Progress" >= 0
                                AND m."TimeStamp" > now() - interval '1 day') THEN 0 ELSE 1 END;
$$;

CREATE FUNCTION "spMergeNew"("GuidProcess_Merge" text, "GuidMigrateProcess" text DEFAULT NULL,
    "GuidCompanySource" text DEFAULT NULL, "GuidCompanyDestination" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "Company" c WHERE lower(c."GuidCompany") = lower($3))
       OR NOT EXISTS (SELECT 1 FROM "Company" c WHERE lower(c."GuidCompany") = lower($4)) THEN
        RETURN QUERY SELECT 0;
        RETURN;
    END IF;
    INSERT INTO "MergeProcess" AS m ("GuidProcess", "GuidMigrateProcess", "GuidCompanySource", "GuidCompanyDestination", "Step", "Progress", "StatusProc")
    VALUES ($1, $2, $3, $4, 'spMergeNew', 0, 'Inicio del merge')
    ON CONFLICT ("GuidProcess") DO UPDATE SET "GuidMigrateProcess" = EXCLUDED."GuidMigrateProcess",
        "GuidCompanySource" = EXCLUDED."GuidCompanySource", "GuidCompanyDestination" = EXCLUDED."GuidCompanyDestination",
        "Step" = 'spMergeNew', "Progress" = 0, "Finished" = false, "TimeStamp" = now();
    RETURN QUERY SELECT 1;
END $$;

-- One step of a merge: copies the source company's metadata schemas into the destination's
CREATE FUNCTION "fnMergeStep"("GuidProcess_Merge" text, "Step" text, "Progress" integer, "Tables" text[], "Overwrite" boolean)
RETURNS integer
LANGUAGE plpgsql SET search_path FROM CURRENT AS $$
#variable_conflict use_column
DECLARE
    m record;
    src record;
    dst record;
BEGIN
    SELECT * INTO m FROM "MergeProcess" p WHERE p."GuidProcess" = $1;
    IF NOT FOUND THEN
        RETURN 0;
    END IF;
    SELECT * INTO src FROM "Company" c WHERE lower(c."GuidCompany") = lower(m."GuidCompanySource");
    SELECT * INTO dst FROM "Company" c WHERE lower(c."GuidCompany") = lower(m."GuidCompanyDestination");
    IF src IS NULL OR dst IS NULL THEN
        RETURN 0;
    END IF;
    IF $4 IS NOT NULL THEN
        PERFORM "fnMergeCopy"(src."DB_DocumentsMetadata", dst."DB_DocumentsMetadata", $4, $5);
        PERFORM "fnMergeCopy"(src."DB_OthersMetadata", dst."DB_OthersMetadata", $4, $5);
    END IF;
    UPDATE "MergeProcess" p SET "Step" = $2, "Progress" = greatest(p."Progress", $3), "TimeStamp" = now(),
        "Finished" = ($2 = 'spMergeEnd')
    WHERE p."GuidProcess" = $1;
    RETURN 1;
END $$;

CREATE FUNCTION "spMergeGetDocuments"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeGetDocuments', 30, NULL, false);
$$;

CREATE FUNCTION "spMergeApplyBussinesRules"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeApplyBussinesRules', 40, NULL, false);
$$;

CREATE FUNCTION "spMergeAddNewDocs"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeAddNewDocs', 55,
        ARRAY['Document', 'Nomina', 'Pago', 'Retencion', 'Declaracion', 'Certificado', 'DocumentStatus'], false);
$$;

CREATE FUNCTION "spMergeOverWriteDocs"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeOverWriteDocs', 70,
        ARRAY['Document', 'Nomina', 'Pago', 'Retencion', 'Declaracion', 'Certificado', 'DocumentStatus'], true);
$$;

CREATE FUNCTION "spMergeAppendExp"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeAppendExp', 80, ARRAY['Expediente'], false);
$$;

CREATE FUNCTION "spMergeEnd"("GuidProcess_Merge" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    SELECT "fnMergeStep"($1, 'spMergeEnd', 100, NULL, false);
$$;

CREATE FUNCTION "SPUpdProgress"("GuidProcess" text, "Progress" integer DEFAULT NULL, "StatusProc" text DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH u AS (
        UPDATE "MergeProcess" m SET "Progress" = coalesce($2, m."Progress"), "StatusProc" = coalesce($3, m."StatusProc"),
            "Finished" = m."Finished" OR coalesce($2, 0) < 0, "TimeStamp" = now()
        WHERE m."GuidProcess" = $1 RETURNING 1)
    SELECT count(*)::int FROM u;
$$;

SET search_path = "MASTER";

-- The company templates (DocumentMetadata, Content), loaded by db/setup.sh
CREATE TABLE IF NOT EXISTS "SchemaTemplate" (
    "Name" text PRIMARY KEY,
    "Script" text NOT NULL
);

-- Applies a template to a schema (creating it when missing)
CREATE FUNCTION "spApplyTemplate"("SchemaName" text, "Template" text)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    v_script text;
    v_path text := current_setting('search_path');
BEGIN
    SELECT t."Script" INTO v_script FROM "MASTER"."SchemaTemplate" t WHERE t."Name" = $2;
    IF v_script IS NULL THEN
        RAISE EXCEPTION 'Template % is not loaded', $2;
    END IF;
    PERFORM set_config('client_min_messages', 'warning', true);
    EXECUTE format('CREATE SCHEMA IF NOT EXISTS %I', $1);
    PERFORM set_config('search_path', quote_ident($1), true);
    EXECUTE v_script;
    PERFORM set_config('search_path', v_path, true);
    RETURN QUERY SELECT 1;
END $$;

CREATE FUNCTION "spDropSchema"("SchemaName" text)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('client_min_messages', 'warning', true);
    EXECUTE format('DROP SCHEMA IF EXISTS %I CASCADE', $1);
    RETURN QUERY SELECT 1;
END $$;

-- Creates the four schemas of a company and applies their templates
CREATE FUNCTION "spCreateSchema"("GuidCompany" text, "MaxSizeDBMB" integer DEFAULT NULL, "MaxSizeLogDB" integer DEFAULT NULL)
RETURNS TABLE ("Result" integer)
LANGUAGE plpgsql AS $$
#variable_conflict use_column
DECLARE
    r record;
BEGIN
    SELECT * INTO r FROM "DB_Directory"."Company" c WHERE lower(c."GuidCompany") = lower($1);
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Company % does not exist', $1;
    END IF;
    UPDATE "DB_Directory"."Company" c
        SET "MaxSizeDBMB" = coalesce($2, c."MaxSizeDBMB"), "MaxSizeLogDB" = coalesce($3, c."MaxSizeLogDB")
        WHERE c."GuidCompany" = r."GuidCompany";
    PERFORM "MASTER"."spApplyTemplate"(r."DB_DocumentsMetadata", 'DocumentMetadata');
    PERFORM "MASTER"."spApplyTemplate"(r."DB_DocumentsContent", 'Content');
    PERFORM "MASTER"."spApplyTemplate"(r."DB_OthersMetadata", 'DocumentMetadata');
    PERFORM "MASTER"."spApplyTemplate"(r."DB_OthersContent", 'Content');
    RETURN QUERY SELECT 1;
END $$;

RESET search_path;
