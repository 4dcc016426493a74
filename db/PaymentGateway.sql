-- =====================================================================================
-- PaymentGateway database (PostgreSQL database "paymentgateway")
-- Reached by the program through GenericConfigManager.PG_CONN_STRING
-- (Initial Catalog=PaymentGateway) and the SQL Server stand-in. Loaded by db/recreate.sh.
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
-- Settings: tbl_Applicationconfig
-- Read once, whole, by FT.GenericBL (PGConfigManager, ConfigManager, AdminConfigManager).
-- sKey is exactly the member's name. Values point at this machine's stand-ins
-- (127.0.0.1: odin 19001, axis 19002, bob 19003, http 18080, smtp 2525).
-- Values read as numbers (Convert.ToInt32, Thread.Sleep, int members) are whole numbers.
-- Licence: there is NO row for DP_ALLOWEDBANKS. That member is the product licence, a
-- stand-in that always refuses (design.md section 4); no setting may fill it.
-- -------------------------------------------------------------------------------------
CREATE TABLE tbl_Applicationconfig (
    sKey   varchar(100) PRIMARY KEY,
    sValue varchar(500) NOT NULL DEFAULT ''
);

INSERT INTO tbl_Applicationconfig (sKey, sValue) VALUES
-- Queues (Mono System.Messaging over RabbitMQ). Each writer/reader pair names one queue.
    ('PG_MSMQ_PATH',                    '.\private$\pgqueue'),     -- NetNetService's inbound queue (= manager sReadQueuePath)
    ('PG_AXIS_WRITE_QUEUEPATH',         '.\private$\axisqueue'),   -- AXISPGRequest writes ...
    ('PG_AXIS_READ_QUEUEPATH',          '.\private$\axisqueue'),   -- ... AXISTCPService reads
    ('PG_BOB_WRITE_QUEUEPATH',          '.\private$\bobqueue'),    -- BOBPGRequest writes ...
    ('PG_MELVAZO_READ_QUEUEPATH',       '.\private$\bobqueue'),    -- ... BOBTCPService reads
    ('FUND_UPLOAD_HOLD_QUEUEPATH',      '.\private$\fundupload'),  -- AXIS fund-hold upload batches
    ('DP_AUTO_HOLD_QUEUEPATH',          '.\private$\dpautohold'),  -- DP auto-hold login messages

-- Worker threads and queue polling (ms)
    ('PG_THREAD_COUNT',                 '0'),       -- 0 = two dedicated threads, n = thread pool of n
    ('PG_THREAD_SLEEP_INTERVAL',        '200'),     -- ms to wait when a queue is empty

-- ODIN manager logins (NetNetService)
    ('PG_LOGIN_REQUEST_DELAY',          '500'),     -- ms between manager logins
    ('PG_LOGIN_RECONNECT_ATTEMPTS',     '3'),       -- reconnect passes after Start
    ('PG_LOGIN_REQUEST_RECONNECT_DELAY','2000'),    -- ms before each reconnect pass

-- Fund allocation / limit updates sent to the ODIN manager
    ('PG_MSG_CODE',                     '13000'),   -- message code of PGDeposit packets (Int16)
    ('PG_LIMITS_FLAG',                  'ON'),      -- send limit updates after a successful hold
    ('PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN', 'ON'), -- poll the limit result (SSO manager versions only)
    ('PG_FUNDTRANSFER_LOOPS',           '5'),       -- polls of the limit result / empty polls that end a batch
    ('PG_FUNDTRANSFER_RESPONSE_SLEEP_INTERVAL', '1000'), -- ms between limit-result polls
    ('PG_FALOOPS_COUNTER',              '10'),      -- polls of the DP allocation reply (500 ms apart)

-- AXIS fund-hold upload (clsFundUploadHoldProcessor)
    ('XPLAZA_ACTIVE_STATUS',            'OFF'),     -- location id left empty either way
    ('PG_AXIS_REQUEST_THREAD_INTERVAL', '100'),     -- ms between queued bank requests
    ('PG_BOB_REQUEST_DBPOLL_COUNT',     '10'),      -- polls for a balance-inquiry reply
    ('PG_BOB_REQUEST_SLEEP_INTERVAL',   '500'),     -- ms between those polls

-- AXIS bank TCP link (AXISTCPService): peer and timers
    ('PG_AXIS_TCP_IP_ADDRESS',          '127.0.0.1'),
    ('PG_AXIS_TCP_IP_PORT',             '19002'),
    ('PG_AXIS_HEARTBEAT_REQUEST_INTERVAL', '60000'), -- ms between heartbeats
    ('PG_AXIS_SERVICE_RECONNECT_INTERVAL', '5000'),  -- ms to wait after a reconnect
-- AXIS packet fields (ASCII; fixed widths: function code 3, acquiring institution 3 ("03"),
-- extended PAN 9 ("09"), terminal id <= 16, card acceptor <= 15, DC controller 3 ("003")).
-- Field 125 (hold) = type+block+" "+action+15sp+block+" "+remarks+37sp+expiry must fit 91.
    ('PG_AXIS_REQUEST_MESSAGE_ID',      '1200'),    -- MTI after the 4-digit length
    ('PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID', '1804'), -- loaded, not sent
    ('PG_AXIS_FUNCTION_CODE',           '200'),
    ('PG_AXIS_HEARTBEAT_FUNCTION_CODE', '831'),     -- loaded, not sent
    ('PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE', '101'),
    ('PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER', '100000001'),
    ('PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID', 'PGTERM01'),
    ('PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION', 'PGSERVICE'),
    ('PG_AXIS_DC_CONTROLLER_ID',        '001'),
    ('PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID', '001'),  -- loaded, not sent
    ('PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE', 'BAL'), -- field 125 prefixes
    ('PG_AXIS_BLOCK_MESSAGETYPE',       'BLK'),
    ('PG_AXIS_UNBLOCK_MESSAGETYPE',     'UBK'),
    ('PG_AXIS_BLOCKID_REASON_CODE',     'PG01'),    -- default block reason (product map wins)
    ('PG_AXIS_BLOCKID_ACTIONTYPE',      'ADD'),
    ('PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK', 'PGHOLD'),
    ('PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK', 'PGRELEASE'),
    ('PG_AXIS_BLOCK_EXPIRY_DATE',       '20991231'),
-- AXIS request ids: the queue frame's message code (bytes 0-9) and the 6-digit processing
-- code that opens the packet body. All four differ; the heartbeat id never reaches the wire.
    ('PG_AXIS_BALANCE_INQUIRY_REQUEST_ID', '310000'),
    ('PG_AXIS_FUND_HOLD_REQUEST_ID',    '170000'),
    ('PG_AXIS_FUND_RELEASE_REQUEST_ID', '170001'),
    ('PG_AXIS_HEARTBEAT_REQUEST_ID',    '990000'),

-- BOB ("MELVAZO") bank TCP link (BOBTCPService, ISO 8583): peer and timers
    ('PG_MELVAZO_TCP_IP_ADDRESS',       '127.0.0.1'),
    ('PG_MELVAZO_TCP_IP_PORT',          '19003'),
    ('PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL', '60000'), -- ms between heartbeats
    ('PG_MELVAZO_SERVICE_RECONNECT_INTERVAL', '5000'),  -- ms to wait after a reconnect
-- ISO fields: F2 PAN (the reply markers are PAN + processing code), F24 function codes
-- (numeric 3), F32 acquiring institution, F123 DC controller. MTIs are fixed in the code.
    ('PG_MELVAZO_REQUEST_MESSAGE_ID',   '1200'),    -- loaded, not used
    ('PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID', '1804'), -- loaded, not used
    ('PG_MELVAZO_PRIMARY_ACCOUNT_NO',   '1111111111'),
    ('PG_MELVAZO_FUNCTION_CODE',        '200'),
    ('PG_MELVAZO_HEARTBEAT_FUNCTION_CODE', '831'),
    ('PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE', '101'),
    ('PG_MELVAZO_DC_CONTROLLER_ID',     '001'),
    ('PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID', '001'),
-- BOB request ids: ISO field 3 and the queue frame's code. The PG_BOB_* ids (written by
-- BOBPGRequest) must equal the PG_MELVAZO_* ids (compared by BOBTCPService). Inquiry and hold
-- match the format files 310000.xml / 170000.xml. Release shares the hold code: the form
-- tells hold from release by the frame's flag, and its reply marker "1111111111170000" only
-- catches replies carrying 170000.
    ('PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID', '310000'),
    ('PG_MELVAZO_FUND_HOLD_REQUEST_ID', '170000'),
    ('PG_MELVAZO_FUND_RELEASE_REQUEST_ID', '170000'),
    ('PG_MELVAZO_HEARTBEAT_REQUEST_ID', '990000'),
    ('PG_BOB_BALANCE_INQUIRY_REQUEST_ID', '310000'),
    ('PG_BOB_FUND_HOLD_REQUEST_ID',     '170000'),
    ('PG_BOB_FUND_RELEASE_REQUEST_ID',  '170000'),
    ('PG_BOB_HEARTBEAT_REQUEST_ID',     '990000'),

-- GTD auto fund and stock hold (AutoFundnStockHoldForGTD)
    ('PG_BOB_AUTO_FUNDHOLD',            'ON'),      -- with WebAdmin's sAutoFundHoldAllowed
    ('DP_BOB_AUTO_STOCKHOLD',           'ON'),      -- with WebAdmin's sAutoStockHoldAllowed
    ('DP_BOB_REQUEST_METHOD',           'GET'),     -- HTTP method to the DP bank (query-string XML)
    ('EQSIP_SCHEDULER_DB_POOLING_INTERVAL', '5'),   -- SECONDS between GTD checks

-- Bulk upload of PG limits (BulkUploadPGLimits)
    ('PG_BULKPGLIMITUPLOAD_SLEEP_INTERVAL', '2000'), -- ms between batch polls

-- DP auto-hold (clsDPAutoHoldProcessor) and DP allocation (clsDPOMSRequest, AllDPResponse)
    ('DP_AUTO_HOLD_MODE',               'LOGIN'),   -- LOGIN (queue) / SCHEDULAR / OFF
    ('DP_AUTOHOLD_DBPOOLINGINTERVAL',   '5'),       -- SECONDS between scheduler checks
    ('DP_AUTO_HOLD_SCHEDULEDTIME',      '09:00:00'),-- time of day of the scheduled run
    ('PGDP_NODE_SERVICE_URL',           'http://127.0.0.1:18080/pgdp/'), -- + "dpAutoHold"
    ('DP_ALLOCATION_MSGCODE',           '30124'),   -- DP message code of an allocation
    ('DP_ALLOCATION_NEW_STRUCTURE',     'Y'),       -- Y = allocation packet with pledge quantity, N = old layout

-- CDSL pledge status enquiry (clsDPPledgeProcessor)
    ('PLEDGE_CDSL_SCHEDULAR',           'OFF'),     -- ON starts the enquiry timer
    ('PLEDGE_CDSL_PSN_CHECKTIME',       '1'),       -- MINUTES between enquiries (> 0)
    ('PLEDGE_CDSL_ENCDECR_KEY',         ''),        -- encoded AES key; empty sends an empty payload

-- User list export (UserListExport)
    ('CSV_FOLDER_PATH',                 'UserListExport'), -- root folder of the exports
    ('USERLIST_MAX_RECORDS',            '1000');    -- most rows fetched for the export

-- -------------------------------------------------------------------------------------
-- J1 NetNetService: ODIN manager gateway
-- (stp_GetAllExchangeCombinedPeriodicity, stp_PGCheckBankRequestFlag, stp_PGUpdateBankRequestFlag)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J2 AXIS fund-hold batch upload (clsFundUploadHoldProcessor)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J5 AXIS bank TCP link (AXISTCPService) and J13/J14 queued bank requests
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J6 BOB / MELVAZO bank TCP link (BOBTCPService)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J7 Bulk upload of PG limits (BulkUploadPGLimits)
-- -------------------------------------------------------------------------------------

-- -------------------------------------------------------------------------------------
-- J9 GTD auto fund hold (AutoFundnStockHoldForGTD)
-- -------------------------------------------------------------------------------------

-- End of PaymentGateway.sql
