-- Stand-in part of the System.Data.SqlClient replacement: SQL Server functions and system views
-- that the adapted T-SQL (stubs/SqlClient/TSql.cs) calls, written for PostgreSQL.

-- SQL Server compares and assigns bit columns with 1 and 0: let integer convert to boolean implicitly
-- (pg_cast belongs to this database only; needs the superuser).
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- CONVERT(VARCHAR(n), x, style) for the date styles the code uses: 101 mm/dd/yyyy, 108 hh:mi:ss, 120 yyyy-mm-dd hh:mi:ss.
CREATE OR REPLACE FUNCTION public.tsql_convert(n int, x timestamp, style int) RETURNS varchar AS $$
    SELECT left(to_char(x, CASE style WHEN 101 THEN 'MM/DD/YYYY' WHEN 108 THEN 'HH24:MI:SS' ELSE 'YYYY-MM-DD HH24:MI:SS' END), n);
$$ LANGUAGE sql IMMUTABLE;

CREATE OR REPLACE FUNCTION public.tsql_convert(n int, x anyelement, style int) RETURNS varchar AS $$
    SELECT left(x::text, n);
$$ LANGUAGE sql IMMUTABLE;

-- DATEADD(part, n, x) for the parts SQL Server abbreviates.
CREATE OR REPLACE FUNCTION public.tsql_dateadd(part text, n numeric, x timestamp) RETURNS timestamp AS $$
    SELECT x + n * CASE lower(part)
        WHEN 'hh' THEN interval '1 hour' WHEN 'hour' THEN interval '1 hour'
        WHEN 'mi' THEN interval '1 minute' WHEN 'n' THEN interval '1 minute' WHEN 'minute' THEN interval '1 minute'
        WHEN 'ss' THEN interval '1 second' WHEN 's' THEN interval '1 second' WHEN 'second' THEN interval '1 second'
        WHEN 'mm' THEN interval '1 month' WHEN 'm' THEN interval '1 month' WHEN 'month' THEN interval '1 month'
        WHEN 'yy' THEN interval '1 year' WHEN 'yyyy' THEN interval '1 year' WHEN 'year' THEN interval '1 year'
        WHEN 'wk' THEN interval '1 week' WHEN 'ww' THEN interval '1 week' WHEN 'week' THEN interval '1 week'
        ELSE interval '1 day' END;
$$ LANGUAGE sql IMMUTABLE;

-- master..syslanguages / master..sysconfigures: the server's default language.
CREATE OR REPLACE VIEW public.syslanguages AS
    SELECT 0 AS langid, 'us_english'::varchar AS name, 'English'::varchar AS alias, 'mdy'::varchar AS dateformat;
CREATE OR REPLACE VIEW public.sysconfigures AS
    SELECT 0 AS value, 'default language'::varchar AS comment;
GRANT SELECT ON public.syslanguages, public.sysconfigures TO PUBLIC;
