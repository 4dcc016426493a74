-- =====================================================================================
-- ODIN manager database (PostgreSQL database "odin")
-- Each ODIN manager has its own database; the code builds its connection string from the
-- WebAdmin manager row ("Server=<sDBIP>;DataBase=<sDBName>;Uid=<sDBLoginId>;Pwd=<sDBPassword>").
-- The one manager here names DataBase=ODIN behind the SQL Server stand-in. Loaded by db/recreate.sh.
--
-- Conventions for this file and the other three under db/ (follow them when you add):
--  * One section per area below; put a job's tables, default rows and procedures in its section.
--  * A stored procedure the code calls is a PostgreSQL function of the same name, unquoted
--    (so stored in lower case): CREATE FUNCTION stp_PGGetX(...).
--  * Parameters in the order the callers pass them, named p_<name>; trailing parameters that
--    some callers leave out get DEFAULTs. The stand-in passes every value as untyped text and
--    PostgreSQL converts it to the declared type (booleans arrive as true/false, numbers in
--    invariant form), so declare the type you need.
--  * Dates passed as strings are day-first: to_timestamp(p, 'DD/MM/YYYY HH24:MI:SS').
--  * One result set: RETURNS TABLE ("sColName" type, ...) with the exact quoted column names
--    the code reads. Several result sets: RETURNS SETOF refcursor, one cursor per set in order.
--    A single value: RETURNS <type>. No result: RETURNS void.
--  * Table names unquoted (tbl_x). Table columns unquoted too (written in the code's spelling,
--    stored in lower case), so plain batches such as FT.GenericBL's
--    "SELECT sKey, sValue FROM tbl_Applicationconfig" reach them. One exception: a table that
--    SqlBulkCopy fills BY COLUMN NAME has its columns quoted in the code's exact spelling
--    ("sUserId"), because SqlBulkCopy matches mapping names case-sensitively.
--  * Plain LANGUAGE sql where it does; plpgsql otherwise (there, qualify a column with a table
--    alias, t."sUserId", where a RETURNS TABLE column has the same name, as on bulk-copy tables).
--  * No BEGIN/COMMIT: the file is loaded with ON_ERROR_STOP and must leave no open transaction.
-- =====================================================================================

SET client_min_messages = warning;

-- -------------------------------------------------------------------------------------
-- Manager version (OMSConfig, clsFundUploadHoldProcessor, AutoFundnStockHoldForGTD,
-- BulkUploadPGLimits). One row. Keep it equal to sVersion of the WebAdmin manager row.
-- The version picks the packet layout through App.config's MANAGER_VERSION_* lists
-- (10.0.0.5 is in MANAGER_VERSION_INTEGRATED_10X_LIST).
-- -------------------------------------------------------------------------------------
CREATE TABLE tbl_UserManagerVersion (
    sVersion varchar(20) NOT NULL
);

INSERT INTO tbl_UserManagerVersion (sVersion) VALUES ('10.0.0.5');

CREATE FUNCTION stp_GetUserManagerVersion()
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT sVersion FROM tbl_UserManagerVersion LIMIT 1;
$$;

-- -------------------------------------------------------------------------------------
-- J1 NetNetService: fund allocation and withdrawal status on the manager side
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J2 / J7 / J9 fund allocation and periodicity mapping (manager-side copies)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J9 / J10 GTD orders needing fund or stock hold
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J11 DP bank reply: DP client to ODIN user/group
-- -------------------------------------------------------------------------------------

-- End of ODIN.sql
