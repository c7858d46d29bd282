-- Sandbox pull (Hosting:Sandbox): the database functions SandboxOrgSyncService calls to copy one organization
-- from the production database into this sandbox database, inside the caller's transaction.
-- Install once into the sandbox database:  psql -d <sandbox database> -f sandbox_sync.sql
-- The source (Sandbox:SourceConnection) is a libpq connection string read through dblink; both databases have
-- the same schema and the sandbox keeps production's ids. Foreign-key checks are off while the pull runs
-- (session_replication_role), which takes a superuser.
CREATE EXTENSION IF NOT EXISTS dblink;

-- Each table of an organization with the predicate that picks one organization's rows ($1 = its id): the
-- Organizations row, every table with an "OrganizationId", and the tables that hang off those by one-column
-- foreign keys (a row whose key points into the organization by any of them), up to four levels down.
CREATE OR REPLACE FUNCTION sandbox_org_tables()
RETURNS TABLE(tbl text, filter text) LANGUAGE sql STABLE AS $$
WITH RECURSIVE
tables AS (
    SELECT c.oid, c.relname::text COLLATE "default" AS name,
           EXISTS (SELECT 1 FROM pg_attribute a WHERE a.attrelid = c.oid AND a.attname = 'OrganizationId' AND NOT a.attisdropped) AS scoped
    FROM pg_class c
    WHERE c.relkind = 'r' AND c.relnamespace = current_schema()::regnamespace),
fks AS (
    SELECT child.name AS child, parent.name AS parent, ca.attname::text COLLATE "default" AS col, pa.attname::text COLLATE "default" AS pcol
    FROM pg_constraint k
    JOIN tables child ON child.oid = k.conrelid AND NOT child.scoped
    JOIN tables parent ON parent.oid = k.confrelid
    JOIN pg_attribute ca ON ca.attrelid = k.conrelid AND ca.attnum = k.conkey[1]
    JOIN pg_attribute pa ON pa.attrelid = k.confrelid AND pa.attnum = k.confkey[1]
    WHERE k.contype = 'f' AND cardinality(k.conkey) = 1 AND child.name <> 'Organizations'),
picked AS (
    SELECT 'Organizations'::text AS tbl, '"Id" = $1'::text AS filter, 0 AS depth
    UNION ALL
    SELECT name, '"OrganizationId" = $1', 1 FROM tables WHERE scoped
    UNION ALL
    SELECT f.child, format('%I IN (SELECT %I FROM %I WHERE %s)', f.col, f.pcol, p.tbl, p.filter), p.depth + 1
    FROM fks f JOIN picked p ON f.parent = p.tbl
    WHERE p.depth < 4)
SELECT tbl, string_agg(DISTINCT '(' || filter || ')', ' OR ') FROM picked GROUP BY tbl;
$$;

-- The roles, which production's accounts refer to by id: a role the sandbox holds under another id takes
-- production's id (with its members and claims), a missing one is added. One row per role.
CREATE OR REPLACE FUNCTION sandbox_sync_globals(src text)
RETURNS TABLE(role_name text) LANGUAGE plpgsql AS $$
DECLARE
    r record;
    old text;
BEGIN
    PERFORM set_config('session_replication_role', 'replica', true);
    FOR r IN SELECT * FROM dblink(src, 'SELECT "Id", "Name", "NormalizedName", "ConcurrencyStamp" FROM "AspNetRoles"')
             AS s(id text, name text, normalized text, stamp text) LOOP
        old := (SELECT "Id" FROM "AspNetRoles" WHERE "NormalizedName" = r.normalized);
        IF old IS NULL THEN
            INSERT INTO "AspNetRoles" ("Id", "Name", "NormalizedName", "ConcurrencyStamp") VALUES (r.id, r.name, r.normalized, r.stamp);
        ELSIF old <> r.id THEN
            UPDATE "AspNetUserRoles" SET "RoleId" = r.id WHERE "RoleId" = old;
            UPDATE "AspNetRoleClaims" SET "RoleId" = r.id WHERE "RoleId" = old;
            UPDATE "AspNetRoles" SET "Id" = r.id WHERE "Id" = old;
        END IF;
        role_name := r.name;
        RETURN NEXT;
    END LOOP;
END $$;

-- Replaces the organization's rows here with production's: the rows every table of sandbox_org_tables() holds
-- for it are picked first and then deleted, the tables are filled from the source, and each id sequence moves
-- past the copied ids. One row per table with the rows deleted and copied.
CREATE OR REPLACE FUNCTION sandbox_sync_org(org integer, src text)
RETURNS TABLE(tbl text, deleted bigint, copied bigint) LANGUAGE plpgsql AS $$
DECLARE
    t record;
    rows tid[];
    doomed jsonb := '{}';
    cols text;
    seq text;
    n bigint;
BEGIN
    PERFORM set_config('session_replication_role', 'replica', true);
    FOR t IN SELECT * FROM sandbox_org_tables() LOOP
        EXECUTE format('SELECT array_agg(ctid) FROM %I WHERE %s', t.tbl, t.filter) INTO rows USING org;
        doomed := doomed || jsonb_build_object(t.tbl, coalesce(rows, '{}')::text[]);
    END LOOP;
    FOR t IN SELECT * FROM sandbox_org_tables() LOOP
        EXECUTE format('DELETE FROM %I WHERE ctid = ANY($1)', t.tbl)
            USING (SELECT coalesce(array_agg(x::tid), '{}') FROM jsonb_array_elements_text(doomed -> t.tbl) x);
        GET DIAGNOSTICS n = ROW_COUNT;
        doomed := jsonb_set(doomed, ARRAY[t.tbl], to_jsonb(n));
    END LOOP;
    FOR t IN SELECT * FROM sandbox_org_tables() LOOP
        cols := (SELECT string_agg(format('%I %s', a.attname, format_type(a.atttypid, a.atttypmod)), ', ' ORDER BY a.attnum)
                 FROM pg_attribute a WHERE a.attrelid = format('%I', t.tbl)::regclass AND a.attnum > 0 AND NOT a.attisdropped);
        EXECUTE format('INSERT INTO %I SELECT * FROM dblink(%L, %L) AS s(%s)', t.tbl, src,
            format('SELECT * FROM %I WHERE %s', t.tbl, replace(t.filter, '$1', org::text)), cols);
        GET DIAGNOSTICS n = ROW_COUNT;
        seq := (SELECT pg_get_serial_sequence(format('%I', t.tbl), 'Id') FROM pg_attribute a
                WHERE a.attrelid = format('%I', t.tbl)::regclass AND a.attname = 'Id');
        IF seq IS NOT NULL THEN
            EXECUTE format('SELECT setval(%L, GREATEST((SELECT max("Id") FROM %I), 1))', seq, t.tbl);
        END IF;
        tbl := t.tbl;
        deleted := (doomed ->> t.tbl)::bigint;
        copied := n;
        RETURN NEXT;
    END LOOP;
END $$;
