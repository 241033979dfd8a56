-- Stand-in part of the System.Data.SqlClient replacement: SQL Server functions and system views
-- that the adapted T-SQL (stubs/SqlClient/TSql.cs) calls, written for PostgreSQL.

-- SQL Server compares and assigns bit columns with 1 and 0: let integer convert to boolean implicitly
-- (pg_cast belongs to this database only; needs the superuser).
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- CONVERT(VARCHAR(n), x, style) for the date styles the code uses: 108 hh:mi:ss, 120 yyyy-mm-dd hh:mi:ss.
CREATE OR REPLACE FUNCTION public.tsql_convert(n int, x timestamp, style int) RETURNS varchar AS $$
    SELECT left(to_char(x, CASE style WHEN 108 THEN 'HH24:MI:SS' ELSE 'YYYY-MM-DD HH24:MI:SS' END), n);
$$ LANGUAGE sql IMMUTABLE;

-- DATEADD(hh, n, x), the only part the code's T-SQL uses.
CREATE OR REPLACE FUNCTION public.tsql_dateadd(part text, n numeric, x timestamp) RETURNS timestamp AS $$
    SELECT x + n * interval '1 hour';
$$ LANGUAGE sql IMMUTABLE;

-- master..syslanguages / master..sysconfigures: the server's default language.
CREATE OR REPLACE VIEW public.syslanguages AS
    SELECT 0 AS langid, 'us_english'::varchar AS name, 'English'::varchar AS alias, 'mdy'::varchar AS dateformat;
CREATE OR REPLACE VIEW public.sysconfigures AS
    SELECT 0 AS value, 'default language'::varchar AS comment;
GRANT SELECT ON public.syslanguages, public.sysconfigures TO PUBLIC;
