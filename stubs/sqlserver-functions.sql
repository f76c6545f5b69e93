-- Stand-in: the T-SQL functions that the billing SQL calls, for PostgreSQL.
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION scope_identity() RETURNS bigint
    LANGUAGE sql VOLATILE AS 'SELECT lastval()';
CREATE FUNCTION getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT localtimestamp';
