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
-- NetNetService: ODIN manager settings and status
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

-- Written by OMSConnect at each login, refusal, failed connect, dropped link and logout:
-- p_Status '0' logged in / '1' not; p_ErrorMessage '' or why not (the manager's refusal text,
-- e.g. 'LOGIN/PASSWORD INCORRECT', 'CONNECTION FAILED : ...', 'CONNECTION LOST : ...',
-- 'LOGGED OUT'). Sets the login state (sConnectionStatus, read back by the reconnect passes)
-- and the manager status (sStatus, read by stp_GetManagerStatus and the other jobs).
CREATE FUNCTION stp_UpdateManagerConnectionStatus(
    p_ManagerIP    varchar,
    p_Status       varchar,
    p_ErrorMessage varchar DEFAULT '')
RETURNS void
LANGUAGE sql
AS $$
    UPDATE tbl_OdinManagerSettings
       SET sConnectionStatus = p_Status,
           sStatus           = p_Status,
           sErrorMessage     = left(coalesce(p_ErrorMessage, ''), 500)
     WHERE trim(sManagerIP) = trim(p_ManagerIP);
$$;

-- How many active managers still need a login: not connected ('0'/'ACTIVE') and not refused
-- for a wrong login or password (those are left alone until the settings change). As text:
-- NetNetService reads it with Convert.ToString and retries unless it is "0".
CREATE FUNCTION stp_GetManagerStatusForReconnectAttempt()
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT count(*)::varchar
      FROM tbl_OdinManagerSettings
     WHERE upper(trim(sActive)) = 'Y'
       AND upper(trim(sConnectionStatus)) NOT IN ('0', 'ACTIVE')
       AND upper(sErrorMessage) NOT LIKE '%LOGIN/PASSWORD INCORRECT%';
$$;

-- The status of one manager: sStatus '0' = connected. Always one row (the caller reads
-- Rows[0] unchecked): an unknown manager is '1', not connected.
CREATE FUNCTION stp_GetManagerStatus(p_ManagerIP varchar)
RETURNS TABLE ("sStatus" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce((SELECT s.sStatus
                       FROM tbl_OdinManagerSettings s
                      WHERE trim(s.sManagerIP) = trim(p_ManagerIP)), '1')::varchar;
$$;

-- The state of the gateway service, for the controller that watches it ("so that Controller
-- can take the call", NetNetService.StopService). One row per service: sStatus 'STOPPED'
-- with the time of the stop. Nothing in this project writes another status.
CREATE TABLE tbl_PGServiceStatus (
    sServiceName varchar(50) PRIMARY KEY,
    sStatus      varchar(20) NOT NULL,
    dStatusTime  timestamp   NOT NULL DEFAULT now()
);

-- NetNetService's Stop and Close: records that the service stopped.
CREATE FUNCTION stp_PGServiceStopped()
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGServiceStatus (sServiceName, sStatus, dStatusTime)
    VALUES ('NetNetService', 'STOPPED', now())
    ON CONFLICT (sServiceName) DO UPDATE
       SET sStatus = EXCLUDED.sStatus, dStatusTime = EXCLUDED.dStatusTime;
$$;

-- -------------------------------------------------------------------------------------
-- AXIS fund-hold batch upload (clsFundUploadHoldProcessor)
-- The WebAdmin site stores an uploaded file of fund holds as one batch: a header row and one
-- detail row per user, then writes "BatchId|EnteredBy|DateTime|UploadType|Bank|ProductType"
-- to the fund-upload queue. The processor reads the rows, holds each amount at the bank, and
-- writes its errors (tbl_AxisHoldUploadError) and the batch status back here.
-- -------------------------------------------------------------------------------------

-- Batch header. sStatus: 'UPLOADED' as the site stores it, then 'PENDING' while the processor
-- works and 'COMPLETED' when it is done. nFailedCount adds up the failures the processor
-- reports (stp_WAUpdateAXISHoldUpload); nSuccessCount likewise (the processor reports 0).
CREATE TABLE tbl_WAAXISHoldUpload (
    sBatchId        varchar(50) PRIMARY KEY,
    sBankId         varchar(20) NOT NULL,           -- 'AXISHOLD'; other banks are refused
    nSuccessCount   integer     NOT NULL DEFAULT 0,
    nFailedCount    integer     NOT NULL DEFAULT 0,
    sStatus         varchar(20) NOT NULL DEFAULT 'UPLOADED',
    sEnteredBy      varchar(50) NOT NULL DEFAULT '',
    dEntryDate      timestamp   NOT NULL DEFAULT now(),
    sProcessedBy    varchar(50),                    -- 'WebAdmin' (the processor's caller name)
    dProcessedDate  timestamp,
    dLastUpdateTime timestamp
);

-- Batch rows: nAmount in rupees; sAccountNo the user's AXIS account.
CREATE TABLE tbl_WAAXISHoldUploadDetail (
    nId        serial        PRIMARY KEY,
    sBatchId   varchar(50)   NOT NULL REFERENCES tbl_WAAXISHoldUpload (sBatchId),
    sUserId    varchar(50)   NOT NULL,
    sGroupId   varchar(50)   NOT NULL,
    nAmount    numeric(18,2) NOT NULL,
    sAccountNo varchar(30)   NOT NULL
);
CREATE INDEX ix_WAAXISHoldUploadDetail_Batch ON tbl_WAAXISHoldUploadDetail (sBatchId);

-- The processor's errors, filled by SqlBulkCopy by column name (so the columns are quoted in
-- the code's spelling). Every value arrives as text: nAmount is '' on a batch-wide error row,
-- dLastUpdateTime is 'yyyy-MM-dd HH:mm:ss'.
CREATE TABLE tbl_AxisHoldUploadError (
    "nRecordNo"       varchar(10),
    "sUserId"         varchar(50),
    "nAmount"         varchar(30),
    "sBatchId"        varchar(50),
    "sErrorMsg"       varchar(500),
    "dLastUpdateTime" varchar(30)
);
CREATE INDEX ix_AxisHoldUploadError_Batch ON tbl_AxisHoldUploadError ("sBatchId");

-- The rows of a batch uploaded for that bank, in upload order (none when the batch was
-- uploaded for another bank).
CREATE FUNCTION stp_WAAXISHoldUpload(p_sBatchId varchar, p_sBankId varchar)
RETURNS TABLE ("sUserId" varchar, "sGroupId" varchar, "nAmount" numeric, "sAccountNo" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT d.sUserId, d.sGroupId, d.nAmount, d.sAccountNo
      FROM tbl_WAAXISHoldUploadDetail d
      JOIN tbl_WAAXISHoldUpload h ON h.sBatchId = d.sBatchId
     WHERE d.sBatchId = trim(p_sBatchId) AND h.sBankId = trim(p_sBankId)
     ORDER BY d.nId;
$$;

-- Active ODIN managers with their status (sStatus '0' = logged in, as OMSConnect writes it)
-- and their databases (sDBPassword encrypted as stored). Also read by the GTD window.
CREATE FUNCTION stp_WAGetActiveOMSettings()
RETURNS TABLE ("sManagerIP" varchar, "sStatus" varchar, "sDBIP" varchar, "sDBName" varchar,
               "sDBLoginId" varchar, "sDBPassword" varchar, "sDealerId" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT s.sManagerIP, s.sStatus, s.sDBIP, s.sDBName, s.sDBLoginId, s.sDBPassword, s.sDealerId
      FROM tbl_OdinManagerSettings s
     WHERE upper(trim(s.sActive)) = 'Y'
     ORDER BY s.sManagerIP;
$$;

-- The processor's report on a batch: batch, successes, failures (both added to the counts, as
-- the processor reports them in parts), processed time, time of the update, who processed it,
-- status ('PENDING' / 'COMPLETED').
CREATE FUNCTION stp_WAUpdateAXISHoldUpload(
    p_sBatchId        varchar,
    p_nSuccessCount   integer,
    p_nFailedCount    integer,
    p_dProcessedDate  timestamp,
    p_dLastUpdateTime timestamp,
    p_sProcessedBy    varchar,
    p_sStatus         varchar)
RETURNS void
LANGUAGE sql
AS $$
    UPDATE tbl_WAAXISHoldUpload
       SET nSuccessCount   = nSuccessCount + greatest(coalesce(p_nSuccessCount, 0), 0),
           nFailedCount    = nFailedCount + greatest(coalesce(p_nFailedCount, 0), 0),
           dProcessedDate  = p_dProcessedDate,
           dLastUpdateTime = p_dLastUpdateTime,
           sProcessedBy    = trim(p_sProcessedBy),
           sStatus         = trim(p_sStatus)
     WHERE sBatchId = trim(p_sBatchId);
$$;

-- -------------------------------------------------------------------------------------
-- DP auto-hold scheduler (clsDPAutoHoldProcessor)
-- SCHEDULAR mode asks the PGDP node service, once a day, to hold the stock of every user in
-- tbl_DPAutoHoldUsers; the day's run status is kept in tbl_DPAutoHoldSchedularStatus; no run
-- on a day of tbl_Holiday (GenericMethods.GetHolidaysStatus).
-- -------------------------------------------------------------------------------------
CREATE TABLE tbl_Holiday (
    dtHoliday    date         PRIMARY KEY,
    sDescription varchar(100) NOT NULL DEFAULT ''
);

CREATE TABLE tbl_DPAutoHoldSchedularStatus (
    dtRunDate        date        PRIMARY KEY,
    sStatus          varchar(20) NOT NULL,          -- INPROCESS / SUCCESS / FAILED
    dLastUpdateTime  timestamp   NOT NULL DEFAULT now()
);

CREATE TABLE tbl_DPAutoHoldUsers (
    sUserId  varchar(20) NOT NULL,
    sGroupId varchar(20) NOT NULL,
    PRIMARY KEY (sUserId, sGroupId)
);

-- Two users that the PGDP node stand-in knows (stubs/StandIns/data/pgdp-users.txt).
INSERT INTO tbl_DPAutoHoldUsers (sUserId, sGroupId) VALUES
    ('DPUSER1', 'DPGROUP1'),
    ('DPUSER2', 'DPGROUP1');

-- Today's status of the scheduled run; '' when it has not run today (never a NULL value).
CREATE FUNCTION stp_GetDPAutoHoldSchedularStatus()
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT COALESCE((SELECT sStatus FROM tbl_DPAutoHoldSchedularStatus WHERE dtRunDate = CURRENT_DATE), '')::varchar;
$$;

-- The users to hold in the scheduled run.
CREATE FUNCTION stp_WAGetAutoHoldUsersList()
RETURNS TABLE ("UserId" varchar, "GroupId" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT sUserId, sGroupId FROM tbl_DPAutoHoldUsers ORDER BY sUserId, sGroupId;
$$;

-- Sets today's status of the scheduled run (INPROCESS, SUCCESS or FAILED).
CREATE FUNCTION stp_InsUpdDPAutoHoldSchedularStatus(p_sStatus varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPAutoHoldSchedularStatus (dtRunDate, sStatus, dLastUpdateTime)
    VALUES (CURRENT_DATE, p_sStatus, now())
    ON CONFLICT (dtRunDate) DO UPDATE SET sStatus = EXCLUDED.sStatus, dLastUpdateTime = EXCLUDED.dLastUpdateTime;
$$;

-- 1 when the date (a DateTime parameter) is a holiday, else 0.
CREATE FUNCTION stp_GetHolidayStatus(p_dtDate date)
RETURNS integer
LANGUAGE sql
STABLE
AS $$
    SELECT COUNT(*)::integer FROM tbl_Holiday WHERE dtHoliday = p_dtDate;
$$;

-- -------------------------------------------------------------------------------------
-- CDSL pledge status enquiry (clsDPPledgeProcessor)
-- Every PLEDGE_CDSL_PSN_CHECKTIME minutes the job reads the depositories' pledge settings
-- (stp_WAGetPledgeDetails) and the pledge requests still in progress
-- (stp_WAGetPledgeInProgressTxn), asks CDSL about each CDSL one (header reqid = sUniqueRefNo)
-- and stores the answer (stp_WAInsertAndUpdatePledgeResp, mode 'Update'). Other depositories'
-- rows are read and left alone.
-- -------------------------------------------------------------------------------------

-- One row per depository the broker pledges through: its DP id, where its pledge API answers
-- inquiries, and the broker's id there. The code enquires only CDSL; NSDL has no inquiry here.
CREATE TABLE tbl_WAPledgeDetails (
    sDPId              varchar(16)  NOT NULL,
    sDepository        varchar(10)  NOT NULL,            -- 'CDSL' / 'NSDL'
    sReconciliationURL varchar(300) NOT NULL DEFAULT '', -- the pledge inquiry URL
    sBrokerId          varchar(20)  NOT NULL DEFAULT '',
    PRIMARY KEY (sDPId, sDepository)
);

-- CDSL: the CDSL pledge route of `StandIns http` on this machine.
INSERT INTO tbl_WAPledgeDetails (sDPId, sDepository, sReconciliationURL, sBrokerId) VALUES
    ('12081600', 'CDSL', 'http://127.0.0.1:18080/cdsl/pledge/inquiry', '081600'),
    ('IN300214', 'NSDL', '', 'IN300214');

-- One row per pledge request the client made (written by the WebAdmin site). sUniqueRefNo is
-- the reqid sent to the depository; sStatus is 'In Progress' until an answer is stored.
CREATE TABLE tbl_WAPledgeRequest (
    nId            serial       PRIMARY KEY,
    sReqId         varchar(50)  NOT NULL,                 -- the site's own request id
    sUniqueRefNo   varchar(50)  NOT NULL UNIQUE,          -- reqid at the depository
    sDPId          varchar(16)  NOT NULL,
    sDepository    varchar(10)  NOT NULL,                 -- 'CDSL' / 'NSDL'
    sUserId        varchar(20)  NOT NULL DEFAULT '',
    dtRequestTime  timestamp    NOT NULL DEFAULT now(),
    sStatus        varchar(20)  NOT NULL DEFAULT 'In Progress', -- 'In Progress' / 'Success' / 'Failure'
    sResId         varchar(50)  NOT NULL DEFAULT '',      -- depository's response id
    sResTime       varchar(20)  NOT NULL DEFAULT '',      -- depository's response time (ddMMyyyyHHmmss)
    sRemarks       varchar(500) NOT NULL DEFAULT '',      -- error text or remarks of the answer
    sResponse      text         NOT NULL DEFAULT '',      -- the answer (JSON, or the plain text reply)
    sResponseXML   text         NOT NULL DEFAULT '',      -- PledgeInquiryDtlsXML of the answer
    dtResponseTime timestamp
);

-- The ISIN lines of a pledge request as the depository last answered them.
CREATE TABLE tbl_WAPledgeIsinDetails (
    nId          serial        PRIMARY KEY,
    sUniqueRefNo varchar(50)   NOT NULL REFERENCES tbl_WAPledgeRequest (sUniqueRefNo),
    sIsinReqId   varchar(50)   NOT NULL DEFAULT '',
    sIsinResId   varchar(50)   NOT NULL DEFAULT '',
    sIsin        varchar(12)   NOT NULL,
    nQuantity    numeric(18,3),
    sStatus      varchar(20)   NOT NULL DEFAULT '',
    sErrorCode   varchar(20)   NOT NULL DEFAULT '',
    sErrorMsg    varchar(500)  NOT NULL DEFAULT ''
);

-- GenericMethods.GetPledgeDetails: every depository's settings.
CREATE FUNCTION stp_WAGetPledgeDetails()
RETURNS TABLE (
    "sDPId"              varchar,
    "sDepository"        varchar,
    "sReconciliationURL" varchar,
    "sBrokerId"          varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT sDPId, sDepository, sReconciliationURL, sBrokerId
      FROM tbl_WAPledgeDetails
     ORDER BY sDepository, sDPId;
$$;

-- The pledge requests still in progress that were made at least p_nCheckTime minutes ago
-- (the client has had that long to approve them at the depository), oldest first.
CREATE FUNCTION stp_WAGetPledgeInProgressTxn(p_nCheckTime integer)
RETURNS TABLE (
    "sDPId"         varchar,
    "sDepository"   varchar,
    "sReqId"        varchar,
    "dtRequestTime" timestamp,
    "sUniqueRefNo"  varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT sDPId, sDepository, sReqId, dtRequestTime, sUniqueRefNo
      FROM tbl_WAPledgeRequest
     WHERE sStatus = 'In Progress'
       AND dtRequestTime <= now() - make_interval(mins => p_nCheckTime)
     ORDER BY dtRequestTime, nId;
$$;

-- Stores a depository's answer to a pledge inquiry. Mode 'Update' (the only mode called):
-- the request p_sReqId (its sUniqueRefNo) gets the status, response id and time, remarks,
-- answer and XML, and its ISIN lines become the <Isin> elements of p_sXML
-- (ProcessPledgeResponse.PledgeInquiryDtlsXML: <Pledge …><Isin isinreqid= isinresid= isin=
-- quantity= status= errorcode= errormsg=/>…</Pledge>). p_nRecordId: both callers pass 0.
-- Returns the number of requests updated (0 for an unknown reference or mode).
CREATE FUNCTION stp_WAInsertAndUpdatePledgeResp(
    p_sMode     varchar,
    p_nRecordId integer,
    p_sReqId    varchar,
    p_sResId    varchar,
    p_sResTime  varchar,
    p_sStatus   varchar,
    p_sRemarks  varchar,
    p_sResponse text,
    p_sXML      text)
RETURNS integer
LANGUAGE plpgsql
AS $$
DECLARE
    iUpdated integer := 0;
BEGIN
    IF p_sMode = 'Update' THEN
        UPDATE tbl_WAPledgeRequest r
           SET sStatus = p_sStatus,
               sResId = coalesce(p_sResId, ''),
               sResTime = coalesce(p_sResTime, ''),
               sRemarks = coalesce(p_sRemarks, ''),
               sResponse = coalesce(p_sResponse, ''),
               sResponseXML = coalesce(p_sXML, ''),
               dtResponseTime = now()
         WHERE r.sUniqueRefNo = p_sReqId;
        GET DIAGNOSTICS iUpdated = ROW_COUNT;
        IF iUpdated > 0 THEN
            DELETE FROM tbl_WAPledgeIsinDetails i WHERE i.sUniqueRefNo = p_sReqId;
            IF coalesce(p_sXML, '') <> '' THEN
                INSERT INTO tbl_WAPledgeIsinDetails (sUniqueRefNo, sIsinReqId, sIsinResId, sIsin,
                                                     nQuantity, sStatus, sErrorCode, sErrorMsg)
                SELECT p_sReqId, coalesce(x.sIsinReqId, ''), coalesce(x.sIsinResId, ''), coalesce(x.sIsin, ''),
                       nullif(x.sQuantity, '')::numeric, coalesce(x.sStatus, ''),
                       coalesce(x.sErrorCode, ''), coalesce(x.sErrorMsg, '')
                  FROM XMLTABLE('/Pledge/Isin' PASSING CAST(p_sXML AS xml)
                                COLUMNS sIsinReqId varchar PATH '@isinreqid',
                                        sIsinResId varchar PATH '@isinresid',
                                        sIsin      varchar PATH '@isin',
                                        sQuantity  varchar PATH '@quantity',
                                        sStatus    varchar PATH '@status',
                                        sErrorCode varchar PATH '@errorcode',
                                        sErrorMsg  varchar PATH '@errormsg') x;
            END IF;
        END IF;
    END IF;
    RETURN iUpdated;
END;
$$;

-- -------------------------------------------------------------------------------------
-- Bulk upload of PG limits (BulkUploadPGLimits)
-- The WebAdmin site stores an uploaded file of limits as one batch (sPGBatchId) of rows, one
-- per user and reference. The window takes the first batch that has rows waiting, copies
-- them to PaymentGateway (tbl_PGBulkUploadPGLimits, sUniqueId = nId here), and
-- PaymentGateway's stp_PGUpdateRecordsForBulkPGLimits writes each row's result back here
-- (through its foreign table, see PaymentGateway.sql, bulk upload of PG limits). A batch waits while a manager of
-- its rows is not connected; it is done when no row waits.
-- -------------------------------------------------------------------------------------

-- nAmount in rupees. nRecStatus: -1 waiting, 2 sent to the manager through NetNetService's
-- queue, 0 allocated directly (products 7 and 8), 1 rejected (sErrorMsg says why).
-- nIsErrorRec: 1 for a row the site itself rejected at upload (stored with nRecStatus 1).
CREATE TABLE tbl_WABulkPGLimits (
    nId          serial        PRIMARY KEY,
    sPGBatchId   varchar(50)   NOT NULL,
    sUserId      varchar(50)   NOT NULL,
    sGroupId     varchar(50)   NOT NULL,
    nAmount      numeric(18,2) NOT NULL,
    nProductId   integer       NOT NULL,
    sManagerIP   varchar(32)   NOT NULL,
    sPGTxnRefNo  varchar(20)   NOT NULL,               -- the reference sent to the manager (20 bytes)
    sTranNo      varchar(50)   NOT NULL DEFAULT '',    -- the row's number in the uploaded file
    nRecStatus   integer       NOT NULL DEFAULT -1,
    nIsErrorRec  integer       NOT NULL DEFAULT 0,
    sErrorMsg    varchar(500)  NOT NULL DEFAULT '',
    sEnteredBy   varchar(50)   NOT NULL DEFAULT '',
    dEntryDate   timestamp     NOT NULL DEFAULT now(),
    dLastUpdated timestamp
);
CREATE INDEX ix_WABulkPGLimits_Batch ON tbl_WABulkPGLimits (sPGBatchId);

-- The first batch (oldest row first) that has rows waiting; no row when none waits.
CREATE FUNCTION stp_WACheckForBulkPGLimitsEntries()
RETURNS TABLE ("sPGBatchId" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT b.sPGBatchId
      FROM tbl_WABulkPGLimits b
     WHERE b.nRecStatus = -1 AND b.nIsErrorRec = 0
     ORDER BY b.nId
     LIMIT 1;
$$;

-- A batch's rows to copy to PaymentGateway (first result set, the columns the bulk copy maps)
-- and the ODIN managers they go to, with their databases (second: sDBPassword encrypted as
-- stored). Only the rows still waiting, so a batch taken again after a failure copies only
-- what is left. p_nMode: the window passes 1; taken in order, not applied.
CREATE FUNCTION stp_WAUploadDetailsForBulkPGLimits(p_sPGBatchId varchar, p_nMode integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    curRows     refcursor;
    curManagers refcursor;
BEGIN
    OPEN curRows FOR
        SELECT b.sUserId AS "sUserId", b.sGroupId AS "sGroupId", b.nAmount AS "nAmount",
               b.nProductId AS "nProductId", b.sManagerIP AS "sManagerIP",
               b.sPGTxnRefNo AS "sPGTxnRefNo", b.sPGBatchId AS "sPGBatchId",
               b.nId::varchar AS "sUniqueId", b.sTranNo AS "sTranNo", b.nRecStatus AS "nRecStatus",
               b.nIsErrorRec AS "nIsErrorRec", b.sErrorMsg AS "sErrorMsg", b.sEnteredBy AS "sEnteredBy"
          FROM tbl_WABulkPGLimits b
         WHERE b.sPGBatchId = p_sPGBatchId
           AND b.nRecStatus = -1 AND b.nIsErrorRec = 0
         ORDER BY b.nId;
    RETURN NEXT curRows;

    OPEN curManagers FOR
        SELECT s.sManagerIP AS "sManagerIP", s.sDBIP AS "sDBIP", s.sDBName AS "sDBName",
               s.sDBLoginId AS "sDBLoginId", s.sDBPassword AS "sDBPassword"
          FROM tbl_OdinManagerSettings s
         WHERE s.sManagerIP IN (SELECT b.sManagerIP
                                  FROM tbl_WABulkPGLimits b
                                 WHERE b.sPGBatchId = p_sPGBatchId
                                   AND b.nRecStatus = -1 AND b.nIsErrorRec = 0)
         ORDER BY s.sManagerIP;
    RETURN NEXT curManagers;
END;
$$;

-- -------------------------------------------------------------------------------------
-- User list export (UserListExport, FT.UserBL)
-- The WebAdmin users. Phone, Mobile and Email are stored compressed, as FT.Crypto.GZipCompressor
-- compresses them: GZip of the UTF-8 text (the export uncompresses them into the CSV).
-- -------------------------------------------------------------------------------------
CREATE TABLE tbl_WAUserDetails (
    sUserId    varchar(20)  PRIMARY KEY,
    sUserName  varchar(100) NOT NULL,
    sUserType  varchar(20)  NOT NULL,                 -- 'CHIEF', 'DEALER', ...
    sGroupId   varchar(20)  NOT NULL,
    bPhone     bytea,                                  -- GZip of the UTF-8 text
    bMobile    bytea,                                  -- GZip of the UTF-8 text
    bEmail     bytea,                                  -- GZip of the UTF-8 text
    sStatus    varchar(10)  NOT NULL DEFAULT 'Active',
    dCreatedOn timestamp    NOT NULL DEFAULT now()
);

-- Three CHIEF users to export and one DEALER that the export leaves out. Plain values:
-- CH001 022-40001001 / 9820011001 / asha.mehta@example.com; CH002 080-41002002 / 9845022002 /
-- ravi.kumar@example.com; CH003 no phone / 9833033003 / suresh.rao@example.com;
-- DL001 020-43004004 / 9890044004 / neha.joshi@example.com (python3: gzip.compress(text.encode(), mtime=0).hex()).
INSERT INTO tbl_WAUserDetails (sUserId, sUserName, sUserType, sGroupId, bPhone, bMobile, bEmail, sStatus, dCreatedOn) VALUES
    ('CH001', 'Asha Mehta', 'CHIEF', 'CHGRP1',
     decode('1f8b0800000000000203333032d23531303030042200243e99ee0c000000', 'hex'),
     decode('1f8b0800000000000203b3b430323030340462001a8851f70a000000', 'hex'),
     decode('1f8b08000000000002034b2cce48d4cb4dcd28497448ad48cc2dc849d54bcecf0500b950958616000000', 'hex'),
     'Active', '2024-01-15 10:00:00'),
    ('CH002', 'Ravi Kumar', 'CHIEF', 'CHGRP1',
     decode('1f8b080000000000020333b030d035313430300222007d4308250c000000', 'hex'),
     decode('1f8b0800000000000203b3b430313530323230300200be2a1aaf0a000000', 'hex'),
     decode('1f8b08000000000002032b4a2ccbd4cb2ecd4d2c7248ad48cc2dc849d54bcecf0500e6f6edd016000000', 'hex'),
     'Active', '2024-02-20 11:30:00'),
    ('CH003', 'Suresh Rao', 'CHIEF', 'CHGRP2',
     NULL,
     decode('1f8b0800000000000203b3b43036360022036300de68d4340a000000', 'hex'),
     decode('1f8b08000000000002032b2e2d4a2dced02b4acc7748ad48cc2dc849d54bcecf0500f7bea07516000000', 'hex'),
     'Inactive', '2024-03-05 09:15:00'),
    ('DL001', 'Neha Joshi', 'DEALER', 'DLGRP1',
     decode('1f8b0800000000000203333032d0353136303001220039f0309c0c000000', 'hex'),
     decode('1f8b0800000000000203b3b4b034303031016200811f6f250a000000', 'hex'),
     decode('1f8b0800000000000203cb4bcd48d4cbca2fcec87448ad48cc2dc849d54bcecf050029de25bf16000000', 'hex'),
     'Active', '2024-03-10 16:45:00');

-- FT.UserBL.User.GetUserDetailsForExport: the users of one user type, ordered by user id, at
-- most p_MaxRecords rows (0 or less: all); CreatedOn as day-first text, as the CSV shows it.
-- The values after p_UserType are the user list's filters, paging and sorting; the export
-- passes them empty ("", "0", "E", 0, "", 0, "-1") and lists every user of the type, so they
-- are taken in order and not applied.
CREATE FUNCTION stp_WAGetUserDetailsForExport(
    p_MaxRecords integer, p_UserType varchar, p_UserId varchar, p_UserName varchar,
    p_GroupId varchar, p_BranchId varchar, p_EmailId varchar, p_Status varchar,
    p_Locked varchar, p_Mode varchar, p_PageIndex integer, p_SortColumn varchar,
    p_SortOrder integer, p_ManagerIP varchar)
RETURNS TABLE ("UserId" varchar, "UserName" varchar, "GroupId" varchar, "Phone" bytea,
               "Mobile" bytea, "Email" bytea, "Status" varchar, "CreatedOn" varchar)
LANGUAGE sql AS $$
    SELECT sUserId, sUserName, sGroupId, bPhone, bMobile, bEmail, sStatus,
           to_char(dCreatedOn, 'DD/MM/YYYY HH24:MI:SS')::varchar
      FROM tbl_WAUserDetails
     WHERE sUserType = p_UserType
     ORDER BY sUserId
     LIMIT CASE WHEN p_MaxRecords > 0 THEN p_MaxRecords END;
$$;

-- -------------------------------------------------------------------------------------
-- GTD auto fund and stock hold (AutoFundnStockHoldForGTD)
-- -------------------------------------------------------------------------------------

-- The GTD hold settings, one row: fund hold and stock hold 'ON'/'OFF' (each also needs its
-- application setting, PG_BOB_AUTO_FUNDHOLD / DP_BOB_AUTO_STOCKHOLD), the product the fund
-- holds' limits go to, who gets the failure reports, and the time of day from which the day's
-- holds run (00:00: the window's first pass of the day runs them).
CREATE TABLE tbl_WAGTDSettings (
    nId                   integer      PRIMARY KEY DEFAULT 1 CHECK (nId = 1),
    sAutoFundHoldAllowed  varchar(3)   NOT NULL DEFAULT 'OFF',
    sAutoStockHoldAllowed varchar(3)   NOT NULL DEFAULT 'OFF',
    sDefaultProductId     varchar(10)  NOT NULL DEFAULT '1',
    sEmailId              varchar(200) NOT NULL DEFAULT '',
    tHoldInitiationTime   time         NOT NULL DEFAULT '00:00:00'
);

INSERT INTO tbl_WAGTDSettings (nId, sAutoFundHoldAllowed, sAutoStockHoldAllowed, sDefaultProductId, sEmailId, tHoldInitiationTime)
VALUES (1, 'ON', 'ON', '1', 'gtd.reports@localhost', '00:00:00');

-- The settings. Always one row (the window reads Rows[0]): both holds 'OFF' without settings.
-- dtHoldInitiationTime is today at the initiation time.
CREATE FUNCTION stp_WAGetGTDSettingDetails()
RETURNS TABLE ("sAutoFundHoldAllowed" varchar, "sDefaultProductId" varchar, "sAutoStockHoldAllowed" varchar,
               "sEmailId" varchar, "dtHoldInitiationTime" timestamp)
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce(s.sAutoFundHoldAllowed, 'OFF')::varchar, coalesce(s.sDefaultProductId, '1')::varchar,
           coalesce(s.sAutoStockHoldAllowed, 'OFF')::varchar, coalesce(s.sEmailId, '')::varchar,
           (current_date + coalesce(s.tHoldInitiationTime, '00:00:00'::time))::timestamp
      FROM (SELECT 1) AS one
      LEFT JOIN tbl_WAGTDSettings s ON s.nId = 1;
$$;

-- One row per GTD hold run that the window logs: the stock branch passes (1, 0), the fund
-- branch (0, 1).
CREATE TABLE tbl_WAGTDHoldStatusLog (
    nId        bigserial   PRIMARY KEY,
    nStockHold integer     NOT NULL,
    nFundHold  integer     NOT NULL,
    sEnteredBy varchar(50) NOT NULL DEFAULT '',
    dLogTime   timestamp   NOT NULL DEFAULT now()
);

CREATE FUNCTION stp_WASaveGTDHoldStatusLogs(p_StockHold integer, p_FundHold integer, p_EnteredBy varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_WAGTDHoldStatusLog (nStockHold, nFundHold, sEnteredBy)
    VALUES (coalesce(p_StockHold, 0), coalesce(p_FundHold, 0), trim(coalesce(p_EnteredBy, '')));
$$;

-- Is it time for today's GTD holds? '0' before the initiation time (not yet), '2' when a run
-- is already logged today (done), '1' otherwise (run now).
CREATE FUNCTION stp_WAGetGTDHoldInitiationDetails()
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT (CASE WHEN localtime < coalesce((SELECT s.tHoldInitiationTime FROM tbl_WAGTDSettings s WHERE s.nId = 1), '00:00:00'::time)
                 THEN '0'
                 WHEN EXISTS (SELECT 1 FROM tbl_WAGTDHoldStatusLog l WHERE l.dLogTime >= current_date)
                 THEN '2'
                 ELSE '1' END)::varchar;
$$;

-- The users' bank accounts that fund holds are made on (sBankId 'BOB'). The shipped GTD users'
-- accounts are in the BOB switch stand-in's book (stubs/StandIns/data/bob-accounts.txt).
CREATE TABLE tbl_WAUserBankAccount (
    sUserId    varchar(50) NOT NULL,
    sGroupId   varchar(50) NOT NULL,
    sBankId    varchar(20) NOT NULL,
    sAccountNo varchar(50) NOT NULL,
    PRIMARY KEY (sUserId, sGroupId, sBankId)
);

INSERT INTO tbl_WAUserBankAccount (sUserId, sGroupId, sBankId, sAccountNo) VALUES
    ('GTDUSER1', 'GTDGRP', 'BOB', '12345678901234'),
    ('GTDUSER2', 'GTDGRP', 'BOB', '98765432109876');

-- The GTD buy orders copied from the ODIN managers' databases (SqlBulkCopy BY COLUMN NAME:
-- sUserId, sGroupId, nAmount (rupees), nProductId, sManagerIP; columns quoted in the code's
-- spelling). sStatus 'F' fresh (copied), 'P' pending, 'U' updated (account and product filled
-- and handed to the window).
CREATE TABLE tbl_WABulkGTDFundHold (
    "nId"          integer       GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    "sUserId"      varchar(50)   NOT NULL,
    "sGroupId"     varchar(50)   NOT NULL,
    "nAmount"      numeric(18,2) NOT NULL,
    "nProductId"   integer,
    "sManagerIP"   varchar(32)   NOT NULL,
    "sAccountNo"   varchar(50)   NOT NULL DEFAULT '',
    "sStatus"      varchar(1)    NOT NULL DEFAULT 'F',
    "dEntryDate"   timestamp     NOT NULL DEFAULT now(),
    "dUpdatedDate" timestamp
);

-- Fresh and pending rows become updated: each takes its user's BOB account ('' when the user
-- has none; the window then skips it) and, when it has none, the settings' default product.
-- Returns those rows.
CREATE FUNCTION stp_WAUpdateBulkGTCFundRecords()
RETURNS TABLE ("sManagerIP" varchar, "sUserId" varchar, "nAmount" numeric, "sAccountNo" varchar, "sGroupId" varchar)
LANGUAGE sql
AS $$
    WITH u AS (
        UPDATE tbl_WABulkGTDFundHold b
           SET "sAccountNo" = coalesce((SELECT a.sAccountNo FROM tbl_WAUserBankAccount a
                                         WHERE a.sUserId = b."sUserId" AND a.sGroupId = b."sGroupId" AND a.sBankId = 'BOB'), ''),
               "nProductId" = coalesce(nullif(b."nProductId", 0),
                                       (SELECT s.sDefaultProductId::integer FROM tbl_WAGTDSettings s WHERE s.nId = 1)),
               "sStatus" = 'U',
               "dUpdatedDate" = now()
         WHERE b."sStatus" IN ('F', 'P')
        RETURNING b."nId", b."sManagerIP", b."sUserId", b."nAmount", b."sAccountNo", b."sGroupId"
    )
    SELECT u."sManagerIP", u."sUserId", u."nAmount", u."sAccountNo", u."sGroupId" FROM u ORDER BY u."nId";
$$;

-- End of WebAdmin.sql
