-- =====================================================================================
-- WebAdmin database (PostgreSQL database "webadmin")
-- Reached by the program through GenericConfigManager.WEBADMIN_CONN_STRING
-- (Initial Catalog=WebAdmin) and the SQL Server stand-in. Loaded by db/recreate.sh.
--
-- Conventions for this file and the other three under db/ (follow them when you add):
--  * One section per area below; put a job's tables, default rows and procedures in its section.
--  * A stored procedure the code calls is a PostgreSQL function of the same name, unquoted
--    (so stored in lower case): CREATE FUNCTION stp_GetX(...).
--  * Parameters in the order the callers pass them, named p_<name>; trailing parameters that
--    some callers leave out get DEFAULTs. The stand-in passes every value as untyped text and
--    PostgreSQL converts it to the declared type (booleans arrive as true/false, numbers in
--    invariant form), so declare the type you need.
--  * Dates passed as strings are day-first: to_timestamp(p, 'DD/MM/YYYY HH24:MI:SS').
--  * One result set: RETURNS TABLE ("sColName" type, ...) with the exact quoted column names
--    the code reads. Several result sets: RETURNS SETOF refcursor, one cursor per set in order.
--    A single value: RETURNS <type>. No result: RETURNS void.
--  * Table names unquoted (tbl_x). Table columns unquoted too (written in the code's spelling,
--    stored in lower case), so plain batches reach them. One exception: a table that
--    SqlBulkCopy fills BY COLUMN NAME has its columns quoted in the code's exact spelling
--    ("sUserId"), because SqlBulkCopy matches mapping names case-sensitively.
--  * Plain LANGUAGE sql where it does; plpgsql otherwise (there, qualify a column with a table
--    alias, t."sUserId", where a RETURNS TABLE column has the same name, as on bulk-copy tables).
--  * No BEGIN/COMMIT: the file is loaded with ON_ERROR_STOP and must leave no open transaction.
-- =====================================================================================

SET client_min_messages = warning;

-- -------------------------------------------------------------------------------------
-- J1 NetNetService: ODIN manager settings and status
-- One row per ODIN manager. NetNetService logs in to every row with sActive = 'Y'
-- (filtered in the code); the FU/GTD/bulk jobs reach the manager's own database through
-- sDBIP/sDBName/sDBLoginId/sDBPassword.
-- Passwords (sPassword, sNewpassword, sDBPassword) are stored as Functions.Encrypting
-- gives them: DES-CBC, key = IV = 11 22 33 44 55 66 77 88, UTF-8 text, Base64.
-- Numeric columns have the type the code parses them into (int.Parse / Int16.Parse / Int64.Parse).
-- -------------------------------------------------------------------------------------
CREATE TABLE tbl_OdinManagerSettings (
    sManagerIP        varchar(32)  PRIMARY KEY,
    sMappedManagerIP  varchar(32)  NOT NULL DEFAULT '',
    sPort             integer      NOT NULL,
    sReadQueuePath    varchar(200) NOT NULL,            -- NetNetService's inbound queue (= PG_MSMQ_PATH)
    sErrorLogPath     varchar(200) NOT NULL,
    sReconnectAttempt integer      NOT NULL,
    sReconnectDelay   integer      NOT NULL,            -- seconds
    sKeepAliveDelay   integer      NOT NULL,            -- seconds
    sKeepAlive        smallint     NOT NULL,            -- seconds a session may stay idle
    sDealerId         varchar(15)  NOT NULL,
    sGroupId          varchar(20)  NOT NULL,
    sPassword         varchar(100) NOT NULL,            -- DES, Base64
    sNewpassword      varchar(100) NOT NULL DEFAULT '', -- DES, Base64
    sLoginCode        smallint     NOT NULL,            -- login message code (30301 for 9.1.0.5++)
    sVersion          varchar(20)  NOT NULL,            -- client version sent at login
    sUserType         smallint     NOT NULL DEFAULT 0,  -- 0 dealer, 1 admin
    sEncryptionKey1   bigint       NOT NULL DEFAULT 0,
    sEncryptionKey3   bigint       NOT NULL DEFAULT 0,
    sActive           varchar(1)   NOT NULL DEFAULT 'Y',
    sDBIP             varchar(64)  NOT NULL,            -- the manager's database server (host,port)
    sDBName           varchar(64)  NOT NULL,
    sDBLoginId        varchar(64)  NOT NULL,
    sDBPassword       varchar(100) NOT NULL,            -- DES, Base64
    sConnectionStatus varchar(20)  NOT NULL DEFAULT '', -- login state: 'ACTIVE' or '0' = connected
    sErrorMessage     varchar(500) NOT NULL DEFAULT '', -- last login/link error
    sStatus           varchar(10)  NOT NULL DEFAULT '1' -- manager status read by other procedures: '0' = connected
);

-- The one manager: the ODIN stand-in on 127.0.0.1:19001. Plain passwords: sPassword and
-- sNewpassword 'odin123', sDBPassword 'sa'. Its database is ODIN behind the SQL Server stand-in.
INSERT INTO tbl_OdinManagerSettings (
    sManagerIP, sMappedManagerIP, sPort, sReadQueuePath, sErrorLogPath,
    sReconnectAttempt, sReconnectDelay, sKeepAliveDelay, sKeepAlive,
    sDealerId, sGroupId, sPassword, sNewpassword, sLoginCode, sVersion, sUserType,
    sEncryptionKey1, sEncryptionKey3, sActive,
    sDBIP, sDBName, sDBLoginId, sDBPassword, sConnectionStatus, sErrorMessage, sStatus)
VALUES (
    '127.0.0.1', '127.0.0.1', 19001, '.\private$\pgqueue', 'Logs',
    3, 2, 30, 60,
    'PGDEALER', 'PGGROUP', 'oJ56iruS1hA=', 'oJ56iruS1hA=', 30301, '10.0.0.5', 0,
    0, 0, 'Y',
    '127.0.0.1,14330', 'ODIN', 'sa', '/Q6ZKPnPin8=', '', '', '1');

-- Called first by NetNetService's Start (and before each reconnect pass's reload): clears
-- stale link errors so the reload sees only fresh ones. A "LOGIN/PASSWORD INCORRECT" error is
-- kept: the reconnect passes leave such a manager alone until its password is changed.
CREATE FUNCTION stp_UpdateManagerErrorMessage()
RETURNS void
LANGUAGE sql
AS $$
    UPDATE tbl_OdinManagerSettings
       SET sErrorMessage = ''
     WHERE sErrorMessage <> ''
       AND upper(sErrorMessage) NOT LIKE '%LOGIN/PASSWORD INCORRECT%';
$$;

-- All managers, active or not (NetNetService filters sActive = 'Y' itself).
CREATE FUNCTION stp_GetOdinManagerSettings()
RETURNS TABLE (
    "sManagerIP"        varchar,
    "sMappedManagerIP"  varchar,
    "sPort"             integer,
    "sReadQueuePath"    varchar,
    "sErrorLogPath"     varchar,
    "sReconnectAttempt" integer,
    "sReconnectDelay"   integer,
    "sKeepAliveDelay"   integer,
    "sKeepAlive"        smallint,
    "sDealerId"         varchar,
    "sGroupId"          varchar,
    "sPassword"         varchar,
    "sNewpassword"      varchar,
    "sLoginCode"        smallint,
    "sVersion"          varchar,
    "sUserType"         smallint,
    "sEncryptionKey1"   bigint,
    "sEncryptionKey3"   bigint,
    "sActive"           varchar,
    "sDBIP"             varchar,
    "sDBName"           varchar,
    "sDBLoginId"        varchar,
    "sDBPassword"       varchar,
    "sConnectionStatus" varchar,
    "sErrorMessage"     varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT sManagerIP, sMappedManagerIP, sPort, sReadQueuePath, sErrorLogPath,
           sReconnectAttempt, sReconnectDelay, sKeepAliveDelay, sKeepAlive,
           sDealerId, sGroupId, sPassword, sNewpassword, sLoginCode, sVersion, sUserType,
           sEncryptionKey1, sEncryptionKey3, sActive,
           sDBIP, sDBName, sDBLoginId, sDBPassword, sConnectionStatus, sErrorMessage
      FROM tbl_OdinManagerSettings
     ORDER BY sManagerIP;
$$;

-- -------------------------------------------------------------------------------------
-- J2 AXIS fund-hold batch upload (clsFundUploadHoldProcessor)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J3 DP auto-hold scheduler (clsDPAutoHoldProcessor)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J4 CDSL pledge status enquiry (clsDPPledgeProcessor)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J7 Bulk upload of PG limits (BulkUploadPGLimits)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J8 User list export (UserListExport, FT.UserBL)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J9 / J10 GTD auto fund and stock hold (AutoFundnStockHoldForGTD)
-- -------------------------------------------------------------------------------------

-- End of WebAdmin.sql
