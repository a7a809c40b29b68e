-- Company template Content: the content (file) of a company's documents
-- (schemas document_<guid>_content and other_<guid>_content).
-- Applied with the search path set to the target schema; safe to apply again.

DO $$
DECLARE f regprocedure;
BEGIN
    FOR f IN SELECT p.oid FROM pg_proc p WHERE p.pronamespace = current_schema()::regnamespace LOOP
        EXECUTE 'DROP FUNCTION ' || f::text;
    END LOOP;
END $$;

CREATE TABLE IF NOT EXISTS "Content" (
    "GuidDocument" text PRIMARY KEY,
    "FileName" text,
    "Type" text,
    "Content" bytea,
    "TimeStamp" timestamp NOT NULL DEFAULT now()
);

CREATE FUNCTION "Content.InsUpd"("GuidDocument" text, "FileName" text DEFAULT NULL, "Content" bytea DEFAULT NULL,
    "Type" text DEFAULT NULL, "TimeStamp" timestamp DEFAULT NULL)
RETURNS TABLE ("Result" text)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    INSERT INTO "Content" AS c ("GuidDocument", "FileName", "Type", "Content", "TimeStamp")
    VALUES (lower($1), $2, $4, $3, coalesce($5, now()))
    ON CONFLICT ("GuidDocument") DO UPDATE SET
        "FileName" = EXCLUDED."FileName", "Type" = EXCLUDED."Type", "Content" = EXCLUDED."Content", "TimeStamp" = EXCLUDED."TimeStamp"
    RETURNING c."GuidDocument";
$$;

CREATE FUNCTION "Content.Get"("GuidDocument" text)
RETURNS SETOF "Content"
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT c.* FROM "Content" c WHERE c."GuidDocument" = lower($1);
$$;

CREATE FUNCTION "Content.Delete"("GuidDocument" text)
RETURNS TABLE ("Result" integer)
LANGUAGE sql SET search_path FROM CURRENT AS $$
    WITH d AS (DELETE FROM "Content" c WHERE c."GuidDocument" = lower($1) RETURNING 1)
    SELECT count(*)::int FROM d;
$$;
