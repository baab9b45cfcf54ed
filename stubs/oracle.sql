-- Stand-in for the Oracle built-ins that the SQL in src/ calls: PostgreSQL functions of the same
-- names, so that the given queries run unchanged on the PostgreSQL server that stands in for the
-- Oracle server. Loaded before db/schema.sql.

-- DECODE(expr, search, result, default): NULL matches NULL, as in Oracle.
CREATE FUNCTION decode(expr text, search text, result integer, otherwise integer) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN expr IS NOT DISTINCT FROM search THEN result ELSE otherwise END $$;

-- DECODE(expr, search1, result1, search2, result2, default)
CREATE FUNCTION decode(expr text, search1 text, result1 integer, search2 text, result2 integer, otherwise integer) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN expr IS NOT DISTINCT FROM search1 THEN result1
                WHEN expr IS NOT DISTINCT FROM search2 THEN result2 ELSE otherwise END $$;

-- NVL(value, replacement)
CREATE FUNCTION nvl(value anycompatible, replacement anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE(value, replacement) $$;

-- TRUNC(date): the start of the day
CREATE FUNCTION trunc(value timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT date_trunc('day', value) $$;
