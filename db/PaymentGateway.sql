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
    ('PLEDGE_CDSL_ENCDECR_KEY',         'RIXz5Em+fY1KT9iJa2bSNbRfRfFUu5qHX+z8bf21oIOfEXz/6/ZX1UXkAe+D4TvX'), -- the shared key CDSLPLEDGESHAREDKEY (= StandIns http --cdsl-key) encoded by ConfigManager.AESEncodeDecode(key, 'E', "<AES_DECODE_KEY>"); empty sends an empty payload

-- User list export (UserListExport)
    ('CSV_FOLDER_PATH',                 './UserListExport'), -- root folder of the exports, under the working folder (the exe's with scripts/start); the "./" lets MONO_IOMAP map the code's "\" in the folder it creates too
    ('USERLIST_MAX_RECORDS',            '1000');    -- most rows fetched for the export

-- -------------------------------------------------------------------------------------
-- NetNetService: ODIN manager gateway
-- (stp_GetAllExchangeCombinedPeriodicity, stp_PGCheckBankRequestFlag, stp_PGUpdateBankRequestFlag)
-- -------------------------------------------------------------------------------------

-- All-exchange combined periodicity (a bitmask of periodicities) per ODIN manager version,
-- read by OMSConfig when it sets up a manager. 65535 (every bit) is also what OMSConfig
-- falls back to, so a version without a row gets it too.
CREATE TABLE tbl_PGExchangeCombinedPeriodicity (
    sVersionNumber       varchar(20) PRIMARY KEY,
    nCombinedPeriodicity bigint      NOT NULL
);

INSERT INTO tbl_PGExchangeCombinedPeriodicity (sVersionNumber, nCombinedPeriodicity) VALUES
    ('10.0.0.5', 65535);

CREATE FUNCTION stp_GetAllExchangeCombinedPeriodicity(p_ManagerVersion varchar)
RETURNS bigint
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce((SELECT p.nCombinedPeriodicity
                       FROM tbl_PGExchangeCombinedPeriodicity p
                      WHERE p.sVersionNumber = trim(p_ManagerVersion)), 65535);
$$;

-- Bank requests: one row per payment-gateway transaction (a bank HOLD made for a user's fund
-- allocation). stp_PGInsertBankRequest (the fund jobs: clsFundUploadHoldProcessor, GTD;
-- 33 or 34 values) creates the row and returns its sTxnRefNo. Its values map to columns:
--    1 'EPI'            sAppId
--    2 'P'              sRequestMode
--    4 merchant id      sMerchantId        (stp_PGGetFundTransferRelatedSettings)
--    5 user id          sUserId
--    6 account no       sAccountNo
--    9 'HOLD'           sTxnType
--   10 amount (rupees)  nAmount
--   12 'INR'            sCurrency
--   13 'N'              sAuthStatus        the request/auth flag, see below
--   15 bank id          sBankId            'AXISHOLD' / 'BOB'
--   16 'dd/MM/yyyy HH:mm:ss' dRequestDate  (day first)
--   17 source           sSource            'GTD' / the upload's payment id
--   18 manager IP       sManagerIP         (WebAdmin sManagerIP)
--   19 product id       sProductId
--   20 group id         sGroupId
--   23 '31/12/2099'     dExpiryDate        (day first)
--   27 1 / true         bODINUser          the user trades through an ODIN manager
--   28 manager version  sManagerVersion
--   31 periodicity XML  sPeriodicity       <Periodicity><PId Id='3' /><PId Id='5' /></Periodicity>,
--                                          kept as given AND shredded into
--                                          tbl_PGBankRequestPeriodicity (one row per PId, flag 'N')
--   33 entered by       sEnteredBy         'PGService' / 'AXISHOLDSERVICE'
--   34 asked amount     nRequestedAmount   (rupees; clsFundUploadHoldProcessor only, else = nAmount)
--   3, 7, 8, 11, 14, 21, 22, 24, 25, 26, 29, 30, 32 are the same constant or blank from
--   every caller and are not stored.
-- sAuthStatus: 'N' not yet done; 'Y' done (its limits reached the ODIN manager, or the bank
-- refused and nothing is to be sent; set by stp_PGUpdateBankRequestFlag with 2 values); 'E'
-- done while the gateway service was down (NetNetService ignores such packets); 'C' a
-- withdrawal. dCreatedDate / dLastUpdated are kept by the procedures.
CREATE TABLE tbl_PGBankRequest (
    sTxnRefNo        varchar(50)   PRIMARY KEY,
    sAppId           varchar(10)   NOT NULL DEFAULT 'EPI',
    sRequestMode     varchar(10)   NOT NULL DEFAULT 'P',
    sMerchantId      varchar(50)   NOT NULL DEFAULT '',
    sUserId          varchar(50)   NOT NULL DEFAULT '',
    sGroupId         varchar(50)   NOT NULL DEFAULT '',
    sAccountNo       varchar(50)   NOT NULL DEFAULT '',
    sTxnType         varchar(10)   NOT NULL DEFAULT 'HOLD',
    nAmount          numeric(18,2) NOT NULL DEFAULT 0,
    nRequestedAmount numeric(18,2),
    sCurrency        varchar(3)    NOT NULL DEFAULT 'INR',
    sAuthStatus      varchar(1)    NOT NULL DEFAULT 'N',
    sBankId          varchar(20)   NOT NULL DEFAULT '',
    sSource          varchar(50)   NOT NULL DEFAULT '',
    sManagerIP       varchar(32)   NOT NULL DEFAULT '',
    sManagerVersion  varchar(20)   NOT NULL DEFAULT '',
    sProductId       varchar(10)   NOT NULL DEFAULT '',
    bODINUser        boolean       NOT NULL DEFAULT true,
    sPeriodicity     text          NOT NULL DEFAULT '',
    sEnteredBy       varchar(50)   NOT NULL DEFAULT '',
    dRequestDate     timestamp     NOT NULL DEFAULT now(),
    dExpiryDate      date,
    dCreatedDate     timestamp     NOT NULL DEFAULT now(),
    dLastUpdated     timestamp     NOT NULL DEFAULT now()
);

-- One row per periodicity of a bank request: each periodicity's limits go to the ODIN manager
-- as their own 13000 packet, and NetNetService checks and sets the flag per packet
-- (reference, periodicity). sStatusFlag as sAuthStatus above.
CREATE TABLE tbl_PGBankRequestPeriodicity (
    sTxnRefNo    varchar(50) NOT NULL REFERENCES tbl_PGBankRequest (sTxnRefNo),
    nPeriodicity bigint      NOT NULL,
    sStatusFlag  varchar(1)  NOT NULL DEFAULT 'N',
    dLastUpdated timestamp   NOT NULL DEFAULT now(),
    PRIMARY KEY (sTxnRefNo, nPeriodicity)
);

-- Has this request (and periodicity) already gone to the ODIN manager? The periodicity's flag,
-- else the request's own flag; '' when there is no such request. NetNetService forwards on
-- '' and 'N', skips 'Y', 'E' and anything else.
CREATE FUNCTION stp_PGCheckBankRequestFlag(p_TxnRefNo varchar, p_Periodicity bigint DEFAULT NULL)
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce(
        (SELECT trim(c.sStatusFlag)
           FROM tbl_PGBankRequestPeriodicity c
          WHERE c.sTxnRefNo = trim(p_TxnRefNo) AND c.nPeriodicity = p_Periodicity),
        (SELECT trim(r.sAuthStatus)
           FROM tbl_PGBankRequest r
          WHERE r.sTxnRefNo = trim(p_TxnRefNo)),
        '')::varchar;
$$;

-- Sets a request's flag. With a periodicity (NetNetService, after the packet reached the ODIN
-- manager): that periodicity's flag, the row added when the request has none for it. Without
-- (the fund jobs, 2 values): the request's flag and every periodicity's. Unknown references
-- are left alone.
CREATE FUNCTION stp_PGUpdateBankRequestFlag(p_TxnRefNo varchar, p_StatusFlag varchar, p_Periodicity bigint DEFAULT NULL)
RETURNS void
LANGUAGE plpgsql
AS $$
BEGIN
    IF p_Periodicity IS NULL THEN
        UPDATE tbl_PGBankRequest
           SET sAuthStatus = trim(p_StatusFlag), dLastUpdated = now()
         WHERE sTxnRefNo = trim(p_TxnRefNo);
        UPDATE tbl_PGBankRequestPeriodicity
           SET sStatusFlag = trim(p_StatusFlag), dLastUpdated = now()
         WHERE sTxnRefNo = trim(p_TxnRefNo);
    ELSE
        INSERT INTO tbl_PGBankRequestPeriodicity (sTxnRefNo, nPeriodicity, sStatusFlag)
        SELECT r.sTxnRefNo, p_Periodicity, trim(p_StatusFlag)
          FROM tbl_PGBankRequest r
         WHERE r.sTxnRefNo = trim(p_TxnRefNo)
        ON CONFLICT (sTxnRefNo, nPeriodicity) DO UPDATE
           SET sStatusFlag = EXCLUDED.sStatusFlag, dLastUpdated = now();
    END IF;
END;
$$;

-- -------------------------------------------------------------------------------------
-- Fund allocation (shared by the fund jobs)
-- Fund upload, bulk PG limits and GTD: which periodicities a product's limits go to
-- per ODIN manager version, the direct allocations (products 7 and 8, and after a limit
-- update), and one limit-update row per periodicity sent to the manager. The manager-side
-- twins are in ODIN.sql. Add a job's own default rows in that job's section.
-- -------------------------------------------------------------------------------------

-- Product x manager version -> the periodicities (ODIN products) its limits are sent for,
-- one 13000 packet each. The shipped manager runs 10.0.0.5; product 1 is mapped there (3, 5).
-- A product or version without rows has no periodicities ("Periodicities not mapped").
CREATE TABLE tbl_PGProductPeriodicity (
    sProductId       varchar(10) NOT NULL,
    sVersionNumber   varchar(20) NOT NULL,
    nPGPeriodicityId bigint      NOT NULL,
    PRIMARY KEY (sProductId, sVersionNumber, nPGPeriodicityId)
);

INSERT INTO tbl_PGProductPeriodicity (sProductId, sVersionNumber, nPGPeriodicityId) VALUES
    ('1', '10.0.0.5', 3),
    ('1', '10.0.0.5', 5);

-- Fund allocations the gateway made (as ODIN's tbl_PGFundAllocationRequest): nAmount in
-- hundredths (paise); sMode 'PG'.
CREATE TABLE tbl_PGFundAllocationRequest (
    nId        bigserial        PRIMARY KEY,
    nProductId integer          NOT NULL,
    sUserId    varchar(50)      NOT NULL,
    nAmount    double precision NOT NULL,
    sTxnRefNo  varchar(50)      NOT NULL,
    sMode      varchar(2)       NOT NULL,
    sEnteredBy varchar(50)      NOT NULL,
    sGroupId   varchar(50)      NOT NULL,
    dEntryDate timestamp        NOT NULL DEFAULT now()
);

-- 7 values: product, user, amount (paise), reference, mode 'PG', entered by, group.
CREATE FUNCTION stp_PGInsertFundAllocationRequest(
    p_ProductId integer,
    p_UserId    varchar,
    p_Amount    double precision,
    p_TxnRefNo  varchar,
    p_Mode      varchar,
    p_EnteredBy varchar,
    p_GroupId   varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGFundAllocationRequest
        (nProductId, sUserId, nAmount, sTxnRefNo, sMode, sEnteredBy, sGroupId)
    VALUES
        (p_ProductId, trim(p_UserId), p_Amount, trim(p_TxnRefNo), trim(p_Mode), trim(p_EnteredBy),
         trim(p_GroupId));
$$;

-- One limit update per (reference, periodicity) sent to the ODIN manager. nCashCollateral in
-- hundredths (paise); sRequestStatusFlag as given ('Y'). nStatus is the manager's result:
-- -1 not known yet, 1 done, anything else failed (with sErrorDesc).
CREATE TABLE tbl_PGFundPeriodicityMapping (
    nId                bigserial    PRIMARY KEY,
    nProductId         integer      NOT NULL,
    nPeriodicity       bigint       NOT NULL,
    sDealerId          varchar(50)  NOT NULL,
    sGroupId           varchar(50)  NOT NULL,
    nCashCollateral    bigint       NOT NULL,
    sTxnRefNo          varchar(50)  NOT NULL,
    sRequestStatusFlag varchar(1)   NOT NULL,
    sEnteredBy         varchar(50)  NOT NULL,
    sManagerVersion    varchar(20)  NOT NULL,
    nStatus            integer      NOT NULL DEFAULT -1,
    sErrorDesc         varchar(500) NOT NULL DEFAULT '',
    dEntryDate         timestamp    NOT NULL DEFAULT now(),
    UNIQUE (sTxnRefNo, nPeriodicity)
);

-- 9 values: product, periodicity, dealer, group, amount (paise), reference, flag, entered by,
-- manager version. A reference and periodicity already recorded keeps its first row (a
-- rejected duplicate reference must not change it).
CREATE FUNCTION stp_PGInsertFundPeriodicityMapping(
    p_ProductId      integer,
    p_Periodicity    bigint,
    p_DealerId       varchar,
    p_GroupId        varchar,
    p_CashCollateral bigint,
    p_TxnRefNo       varchar,
    p_StatusFlag     varchar,
    p_EnteredBy      varchar,
    p_ManagerVersion varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGFundPeriodicityMapping
        (nProductId, nPeriodicity, sDealerId, sGroupId, nCashCollateral, sTxnRefNo,
         sRequestStatusFlag, sEnteredBy, sManagerVersion)
    VALUES
        (p_ProductId, p_Periodicity, trim(p_DealerId), trim(p_GroupId), p_CashCollateral,
         trim(p_TxnRefNo), trim(p_StatusFlag), trim(p_EnteredBy), trim(p_ManagerVersion))
    ON CONFLICT (sTxnRefNo, nPeriodicity) DO NOTHING;
$$;

-- -------------------------------------------------------------------------------------
-- AXIS fund-hold batch upload (clsFundUploadHoldProcessor)
-- Per user of a batch: a bank request (tbl_PGBankRequest, NetNetService section) with a 12-digit
-- reference, the hold queued for AXISTCPService (tbl_PGBOBRequest, AXIS link section, which also
-- keeps the switch's reply), then the bank response (tbl_PGBankResponse) and the limits sent
-- to the ODIN manager (Fund allocation section). Also used by the GTD fund hold (bank
-- BOB): stp_PGGetFundTransferRelatedSettings, stp_PGInsertBankRequest, stp_InsertBankResponse,
-- stp_PGCheckFundPeriodicityMapping and the two failure procedures.
-- Procedures that read the AXIS link's objects (defined further down) are plpgsql, which resolves names
-- when it runs.
-- -------------------------------------------------------------------------------------

-- Bank x product -> the merchant id of the bank request. (The callers' location and AMC ids
-- are passed empty and are not part of the key.)
CREATE TABLE tbl_PGBankProductMerchant (
    sBankId     varchar(20) NOT NULL,
    sProductId  varchar(10) NOT NULL,
    sMerchantId varchar(50) NOT NULL,
    PRIMARY KEY (sBankId, sProductId)
);

INSERT INTO tbl_PGBankProductMerchant (sBankId, sProductId, sMerchantId) VALUES
    ('AXISHOLD', '1', 'AXISHOLDPG01'),
    ('BOB',      '1', 'BOBHOLDPG01');

-- Two result sets: the merchant of the bank and product (no row when the product is not mapped
-- for the bank), then the product's periodicities per ODIN manager version
-- (tbl_PGProductPeriodicity).
CREATE FUNCTION stp_PGGetFundTransferRelatedSettings(
    p_sBankId     varchar,
    p_sProductId  varchar,
    p_sLocationId varchar DEFAULT '',
    p_sAMCId      varchar DEFAULT '')
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    curMerchant    refcursor;
    curPeriodicity refcursor;
BEGIN
    OPEN curMerchant FOR
        SELECT m.sMerchantId AS "sMerchantId"
          FROM tbl_PGBankProductMerchant m
         WHERE m.sBankId = trim(p_sBankId) AND m.sProductId = trim(p_sProductId);
    RETURN NEXT curMerchant;

    OPEN curPeriodicity FOR
        SELECT p.sVersionNumber AS "sVersionNumber", p.nPGPeriodicityId AS "nPGPeriodicityId"
          FROM tbl_PGProductPeriodicity p
         WHERE p.sProductId = trim(p_sProductId)
         ORDER BY p.sVersionNumber, p.nPGPeriodicityId;
    RETURN NEXT curPeriodicity;
END;
$$;

-- Id sequences by type: the next number of a type, as text. Type 12 gives the payment
-- gateway's transaction references: 12 digits (the AXIS switch takes exactly 12 characters).
CREATE TABLE tbl_PGUniqueID (
    nIdType integer PRIMARY KEY,
    nLastId bigint  NOT NULL
);

INSERT INTO tbl_PGUniqueID (nIdType, nLastId) VALUES (12, 100000000000);

CREATE FUNCTION stp_GetUniqueID(p_nIdType integer)
RETURNS varchar
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGUniqueID AS u (nIdType, nLastId) VALUES (p_nIdType, 1)
    ON CONFLICT (nIdType) DO UPDATE SET nLastId = u.nLastId + 1
    RETURNING nLastId::varchar;
$$;

-- Creates a bank HOLD request (values as mapped at tbl_PGBankRequest) with a new reference of
-- type 12, and one 'N' flag per <PId Id='n' /> of the periodicity XML; returns the reference.
-- Value 27 (an ODIN user) comes as 1 or true, so it is taken as text.
CREATE FUNCTION stp_PGInsertBankRequest(
    p_sAppId       varchar,  p_sRequestMode varchar,  p_n3       text,     p_sMerchantId  varchar,
    p_sUserId      varchar,  p_sAccountNo   varchar,  p_s7       text,     p_s8           text,
    p_sTxnType     varchar,  p_nAmount      numeric,  p_n11      text,     p_sCurrency    varchar,
    p_sAuthStatus  varchar,  p_s14          text,     p_sBankId  varchar,  p_sRequestDate text,
    p_sSource      varchar,  p_sManagerIP   varchar,  p_sProductId varchar, p_sGroupId    varchar,
    p_s21          text,     p_s22          text,     p_sExpiryDate text,  p_s24          text,
    p_s25          text,     p_s26          text,     p_sODINUser text,    p_sManagerVersion varchar,
    p_s29          text,     p_s30          text,     p_sPeriodicity text, p_s32          text,
    p_sEnteredBy   varchar,  p_nRequestedAmount numeric DEFAULT NULL)
RETURNS varchar
LANGUAGE plpgsql
AS $$
DECLARE
    strTxnRefNo varchar;
BEGIN
    strTxnRefNo := stp_GetUniqueID(12);
    INSERT INTO tbl_PGBankRequest (sTxnRefNo, sAppId, sRequestMode, sMerchantId, sUserId, sGroupId, sAccountNo,
        sTxnType, nAmount, nRequestedAmount, sCurrency, sAuthStatus, sBankId, sSource, sManagerIP,
        sManagerVersion, sProductId, bODINUser, sPeriodicity, sEnteredBy, dRequestDate, dExpiryDate)
    VALUES (strTxnRefNo, trim(p_sAppId), trim(p_sRequestMode), trim(p_sMerchantId), trim(p_sUserId),
        trim(p_sGroupId), trim(p_sAccountNo), trim(p_sTxnType), p_nAmount, coalesce(p_nRequestedAmount, p_nAmount),
        trim(p_sCurrency), coalesce(nullif(trim(p_sAuthStatus), ''), 'N'), trim(p_sBankId), trim(p_sSource),
        trim(p_sManagerIP), trim(p_sManagerVersion), trim(p_sProductId),
        coalesce(nullif(trim(p_sODINUser), '')::boolean, true), coalesce(p_sPeriodicity, ''), trim(p_sEnteredBy),
        coalesce(to_timestamp(nullif(trim(p_sRequestDate), ''), 'DD/MM/YYYY HH24:MI:SS')::timestamp, now()),
        to_date(nullif(trim(p_sExpiryDate), ''), 'DD/MM/YYYY'));
    INSERT INTO tbl_PGBankRequestPeriodicity (sTxnRefNo, nPeriodicity, sStatusFlag)
    SELECT strTxnRefNo, x.nPeriodicity, 'N'
      FROM XMLTABLE('/Periodicity/PId' PASSING CAST(nullif(trim(p_sPeriodicity), '') AS xml)
                    COLUMNS nPeriodicity bigint PATH '@Id') x
    ON CONFLICT (sTxnRefNo, nPeriodicity) DO NOTHING;
    RETURN strTxnRefNo;
END;
$$;

-- What the banks' response codes mean (ISO 8583 action codes, field 39 of the AXIS and BOB
-- switches' replies): the text of a failed bank response. Also read by the GTD fund hold.
CREATE TABLE tbl_PGBankResponseCode (
    sResponseCode varchar(10)  PRIMARY KEY,
    sResponseDesc varchar(200) NOT NULL
);

INSERT INTO tbl_PGBankResponseCode (sResponseCode, sResponseDesc) VALUES
    ('000', 'Success'),
    ('110', 'Invalid Amount'),
    ('114', 'Invalid Account Number'),
    ('115', 'Function not supported'),
    ('116', 'Funds Insufficient'),
    ('186', 'Block Amount not available'),
    ('907', 'Host not available'),
    ('909', 'System malfunction'),
    ('913', 'Duplicate transaction'),
    ('999', 'Failed');

-- Today's AXIS hold requests of a batch, each with the switch's reply as AXISTCPService
-- recorded it (stp_PGUpdateBOBRequestResponse). Flag 1: the answered ones whose bank response
-- is not yet recorded (stp_InsertBankResponse), so each comes back once; flag 0: the ones
-- still unanswered. nAmount is the held amount in rupees; sResponseDesc the code's meaning.
CREATE FUNCTION stp_PGCheckIfTodaysAXISHOLDRequestProcessed(p_sBatchId varchar, p_sBankId varchar, p_nFlag integer)
RETURNS TABLE ("bResponseRecd" boolean, "sUserId" varchar, "sGroupId" varchar, "sTxnRefNo" varchar,
               "sProductId" varchar, "nAmount" numeric, "sFromAccNo" varchar, "sManagerId" varchar,
               "sManagerVersion" varchar, "bODINUser" boolean, "sResponseCode" varchar, "sResponseDesc" varchar)
LANGUAGE plpgsql
AS $$
BEGIN
    RETURN QUERY
    SELECT q.bResponseRecd, r.sUserId, r.sGroupId, r.sTxnRefNo, r.sProductId, r.nAmount, r.sAccountNo,
           r.sManagerIP, r.sManagerVersion, r.bODINUser, coalesce(q.sResponseCode, '')::varchar,
           (CASE WHEN q.sResponseCode IS NULL THEN ''
                 ELSE coalesce(c.sResponseDesc, 'Response code ' || q.sResponseCode) END)::varchar
      FROM tbl_PGBankRequest r
      JOIN LATERAL (SELECT b.nId, b.bResponseRecd, b.sResponseCode
                      FROM tbl_PGBOBRequest b
                     WHERE b.sBankId = fn_PGBankId(r.sBankId) AND b.sTxnRefNo = r.sTxnRefNo
                       AND b.nRequestType = 2 AND b.sBatchId = trim(p_sBatchId)
                     ORDER BY b.nId DESC
                     LIMIT 1) q ON true
      LEFT JOIN tbl_PGBankResponseCode c ON c.sResponseCode = q.sResponseCode
     WHERE r.sBankId = trim(p_sBankId)
       AND r.dCreatedDate >= current_date
       AND CASE WHEN p_nFlag = 1
                THEN q.bResponseRecd
                     AND NOT EXISTS (SELECT 1 FROM tbl_PGBankResponse s WHERE s.sTxnRefNo = r.sTxnRefNo)
                ELSE NOT q.bResponseRecd END
     ORDER BY q.nId;
END;
$$;

-- Bank responses, one per request reference (the first one recorded stays). nAuthCode 0 =
-- success, 1 = refused; sAuthMessage the response code or its text; nAmount in rupees.
CREATE TABLE tbl_PGBankResponse (
    sTxnRefNo     varchar(50)   PRIMARY KEY,
    sAppId        varchar(10)   NOT NULL,
    nAuthCode     integer       NOT NULL,
    sUserId       varchar(50)   NOT NULL,
    sGroupId      varchar(50)   NOT NULL,
    sCurrency     varchar(3)    NOT NULL,
    nAmount       numeric(18,2) NOT NULL,
    dResponseDate timestamp     NOT NULL,
    sBankRefNo    varchar(50)   NOT NULL,
    sAuthMessage  varchar(200)  NOT NULL,
    sBankId       varchar(20)   NOT NULL,
    sAccountNo    varchar(50)   NOT NULL,
    dCreatedDate  timestamp     NOT NULL DEFAULT now()
);

-- 17 values: app id, reference, auth code, user, '', currency, amount (rupees), 0, 'N', 'N',
-- 'dd/MM/yyyy HH:mm:ss', bank reference, auth message, bank, account, group, ''.
-- The constant and blank values are not stored.
CREATE FUNCTION stp_InsertBankResponse(
    p_sAppId     varchar, p_sTxnRefNo  varchar, p_nAuthCode integer, p_sUserId   varchar,
    p_s5         text,    p_sCurrency  varchar, p_nAmount   numeric, p_n8        text,
    p_s9         text,    p_s10        text,    p_sResponseDate text, p_sBankRefNo varchar,
    p_sAuthMessage varchar, p_sBankId  varchar, p_sAccountNo varchar, p_sGroupId  varchar,
    p_s17        text DEFAULT '')
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGBankResponse (sTxnRefNo, sAppId, nAuthCode, sUserId, sGroupId, sCurrency, nAmount,
        dResponseDate, sBankRefNo, sAuthMessage, sBankId, sAccountNo)
    VALUES (trim(p_sTxnRefNo), trim(p_sAppId), p_nAuthCode, trim(p_sUserId), trim(coalesce(p_sGroupId, '')),
        trim(p_sCurrency), p_nAmount,
        coalesce(to_timestamp(nullif(trim(p_sResponseDate), ''), 'DD/MM/YYYY HH24:MI:SS')::timestamp, now()),
        trim(coalesce(p_sBankRefNo, '')), left(coalesce(p_sAuthMessage, ''), 200), trim(p_sBankId),
        trim(coalesce(p_sAccountNo, '')))
    ON CONFLICT (sTxnRefNo) DO NOTHING;
$$;

-- The result of a reference's limit update at the ODIN manager. The manager answers nothing
-- for a limit packet; what says it got there is NetNetService's successful forward, which
-- flags the reference's periodicity 'Y' (stp_PGUpdateBankRequestFlag). So, over the
-- limit-update rows of the reference (stp_PGInsertFundPeriodicityMapping): every periodicity
-- flagged 'Y' -> nStatus 1 (recorded on the rows); a flag other than 'N'/'Y' (e.g. 'E', which
-- NetNetService skips) or a failure recorded on a row -> that failure; otherwise -1 (not yet).
-- Always one row.
CREATE FUNCTION stp_PGCheckFundPeriodicityMapping(p_sUserId varchar, p_sGroupId varchar, p_sTxnRefNo varchar)
RETURNS TABLE ("nStatus" integer, "sErrorDesc" varchar)
LANGUAGE plpgsql
AS $$
DECLARE
    iRows    integer;
    iPending integer;
BEGIN
    UPDATE tbl_PGFundPeriodicityMapping m
       SET nStatus = CASE WHEN f.sStatusFlag = 'Y' THEN 1 ELSE 0 END,
           sErrorDesc = CASE WHEN f.sStatusFlag = 'Y' THEN ''
                             ELSE 'Limit update for periodicity ' || m.nPeriodicity
                                  || ' not sent to the ODIN Manager (flag ' || f.sStatusFlag || ')' END
      FROM tbl_PGBankRequestPeriodicity f
     WHERE m.sTxnRefNo = trim(p_sTxnRefNo) AND m.sDealerId = trim(p_sUserId) AND m.sGroupId = trim(p_sGroupId)
       AND m.nStatus = -1
       AND f.sTxnRefNo = m.sTxnRefNo AND f.nPeriodicity = m.nPeriodicity AND f.sStatusFlag <> 'N';

    SELECT count(*), count(*) FILTER (WHERE m.nStatus = -1) INTO iRows, iPending
      FROM tbl_PGFundPeriodicityMapping m
     WHERE m.sTxnRefNo = trim(p_sTxnRefNo) AND m.sDealerId = trim(p_sUserId) AND m.sGroupId = trim(p_sGroupId);

    IF iRows = 0 THEN
        RETURN QUERY SELECT 0, ('No limit update found for PG Transaction Ref No - ' || trim(p_sTxnRefNo))::varchar;
    ELSIF EXISTS (SELECT 1 FROM tbl_PGFundPeriodicityMapping m
                   WHERE m.sTxnRefNo = trim(p_sTxnRefNo) AND m.sDealerId = trim(p_sUserId)
                     AND m.sGroupId = trim(p_sGroupId) AND m.nStatus NOT IN (-1, 1)) THEN
        RETURN QUERY SELECT m.nStatus, m.sErrorDesc
                       FROM tbl_PGFundPeriodicityMapping m
                      WHERE m.sTxnRefNo = trim(p_sTxnRefNo) AND m.sDealerId = trim(p_sUserId)
                        AND m.sGroupId = trim(p_sGroupId) AND m.nStatus NOT IN (-1, 1)
                      ORDER BY m.nPeriodicity
                      LIMIT 1;
    ELSIF iPending > 0 THEN
        RETURN QUERY SELECT -1, 'Limit update not yet sent to the ODIN Manager'::varchar;
    ELSE
        RETURN QUERY SELECT 1, ''::varchar;
    END IF;
END;
$$;

-- Requests whose limit update failed: when, and the flag they were given.
CREATE TABLE tbl_PGBankRequestFailure (
    sTxnRefNo    varchar(50) PRIMARY KEY REFERENCES tbl_PGBankRequest (sTxnRefNo),
    sStatusFlag  varchar(1)  NOT NULL,
    dFailureTime timestamp   NOT NULL DEFAULT now()
);

-- A request whose limit update failed: the request and its periodicities take the flag given
-- ('N', not done) and the failure is recorded. Unknown references are left alone.
CREATE FUNCTION stp_PGUpdateBankRequestFlagForFailure(p_sTxnRefNo varchar, p_sStatusFlag varchar)
RETURNS void
LANGUAGE sql
AS $$
    UPDATE tbl_PGBankRequest
       SET sAuthStatus = trim(p_sStatusFlag), dLastUpdated = now()
     WHERE sTxnRefNo = trim(p_sTxnRefNo);
    UPDATE tbl_PGBankRequestPeriodicity
       SET sStatusFlag = trim(p_sStatusFlag), dLastUpdated = now()
     WHERE sTxnRefNo = trim(p_sTxnRefNo);
    INSERT INTO tbl_PGBankRequestFailure (sTxnRefNo, sStatusFlag)
    SELECT r.sTxnRefNo, trim(p_sStatusFlag) FROM tbl_PGBankRequest r WHERE r.sTxnRefNo = trim(p_sTxnRefNo)
    ON CONFLICT (sTxnRefNo) DO UPDATE SET sStatusFlag = EXCLUDED.sStatusFlag, dFailureTime = now();
$$;

-- Reverses the allocations of a failed request: user, group, fund type (1), reference, amount
-- (paise). Every allocation of the reference for that user and group goes; the fund type and
-- amount only describe it.
CREATE FUNCTION stp_PGDeleteFundAllocationForPGFailure(
    p_sUserId   varchar,
    p_sGroupId  varchar,
    p_nFundType integer,
    p_sTxnRefNo varchar,
    p_nAmount   double precision)
RETURNS void
LANGUAGE sql
AS $$
    DELETE FROM tbl_PGFundAllocationRequest
     WHERE sTxnRefNo = trim(p_sTxnRefNo) AND sUserId = trim(p_sUserId) AND sGroupId = trim(p_sGroupId);
$$;

-- -------------------------------------------------------------------------------------
-- AXIS bank TCP link (AXISTCPService), queued bank requests and balance inquiries
-- -------------------------------------------------------------------------------------
-- One bank, two names: BOBTCPService records its link and its replies as "MELVAZO", while
-- BOBPGRequest and the GTD window write and check "BOB". Every procedure here and in the BOB link's section stores
-- and reads MELVAZO as BOB (fn_PGBankId), so a value set under one name is read under the other.
CREATE FUNCTION fn_PGBankId(p_sBankId varchar) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN upper(p_sBankId) = 'MELVAZO' THEN 'BOB' ELSE p_sBankId END::varchar
$$;

-- Product -> AXIS block id (field 125 of AXISTCPService's packets). At most 6 characters, so
-- the hold/release field 125 (two block ids and fixed text) fits its 91 characters.
CREATE TABLE tbl_PGProductBlockId (
    sProductId varchar(10) PRIMARY KEY,
    sBlockId   varchar(6)  NOT NULL
);
INSERT INTO tbl_PGProductBlockId (sProductId, sBlockId) VALUES
    ('1', 'PGEQ01'),
    ('7', 'PGMF07'),
    ('8', 'PGMF08');

-- Bank TCP link status: AXISHOLD (AXISTCPService) and BOB (BOBTCPService's "MELVAZO").
CREATE TABLE tbl_PGBankTCPConnection (
    sBankId         varchar(20) PRIMARY KEY,
    bStatus         boolean     NOT NULL DEFAULT false,
    dLastUpdateTime timestamp   NOT NULL DEFAULT now()
);

-- Bank requests queued for the TCP links and the switches' replies, one row per request
-- (AXISPGRequest / BOBPGRequest write it before queueing; the window's reply updates it by reference). Amounts are
-- kept as the callers give them: requests and AXIS replies in paise, BOB replies in rupees.
CREATE TABLE tbl_PGBOBRequest (
    nId            serial PRIMARY KEY,
    sBankId        varchar(20) NOT NULL,          -- AXISHOLD or BOB (MELVAZO is stored as BOB)
    sTxnRefNo      varchar(30) NOT NULL,
    sUserId        varchar(50) NOT NULL DEFAULT '',
    sGroupId       varchar(50) NOT NULL DEFAULT '',
    nRequestType   int         NOT NULL,          -- 1 balance inquiry, 2 hold, 3 release
    nBlockedAmt    double precision,              -- request: the amount; reply: held at the bank
    nAvailBalance  double precision,
    nLedgerBalance double precision,              -- AXIS replies only
    bResponseRecd  boolean     NOT NULL DEFAULT false,
    sResponseCode  varchar(10),                   -- "000" = done
    sEnteredBy     varchar(50),
    sBatchId       varchar(50),
    dRequestTime   timestamp   NOT NULL DEFAULT now(),
    dResponseTime  timestamp
);
CREATE INDEX ix_PGBOBRequest_TxnRefNo ON tbl_PGBOBRequest (sBankId, sTxnRefNo);

-- AXISTCPService at load: the product -> block id map.
CREATE FUNCTION stp_GetBlockIdDetails()
RETURNS TABLE ("sProductId" varchar, "sBlockId" varchar)
LANGUAGE sql AS $$
    SELECT b.sProductId, b.sBlockId FROM tbl_PGProductBlockId b ORDER BY b.sProductId
$$;

-- AXISTCPService ("AXISHOLD") on connect / disconnect; the BOB link passes "MELVAZO" on to it.
CREATE FUNCTION stp_PGUpdateBOBConnectionDetails(p_sBankId varchar, p_bStatus boolean)
RETURNS void
LANGUAGE sql AS $$
    INSERT INTO tbl_PGBankTCPConnection (sBankId, bStatus, dLastUpdateTime)
    VALUES (fn_PGBankId(p_sBankId), p_bStatus, now())
    ON CONFLICT (sBankId) DO UPDATE SET bStatus = EXCLUDED.bStatus, dLastUpdateTime = EXCLUDED.dLastUpdateTime
$$;

-- Is the bank's TCP link up? Always one row (a bank never connected is down). nMessageMode:
-- 1 = requests go over the TCP link.
CREATE FUNCTION stp_PGBOBCheckTCPConnection(p_sBankId varchar)
RETURNS TABLE ("bStatus" boolean, "sErrorDesc" varchar, "nMessageMode" int)
LANGUAGE sql AS $$
    SELECT COALESCE(c.bStatus, false),
           (CASE WHEN COALESCE(c.bStatus, false) THEN ''
                 ELSE p_sBankId || ' bank TCP link is not connected' END)::varchar,
           1
    FROM (SELECT 1) AS one
    LEFT JOIN tbl_PGBankTCPConnection c ON c.sBankId = fn_PGBankId(p_sBankId)
$$;

-- 11 values (AXISPGRequest / BOBPGRequest, p_bResponseRecd false): a new request row.
-- 12 values (AXISTCPService's reply, p_bResponseRecd true, ledger last): the latest row of that
-- bank and reference takes the reply's amounts and code; its user, group, request type (AXIS
-- files release replies as holds), entered-by and batch stay. A reply with no request row gets
-- a row of its own.
CREATE FUNCTION stp_PGUpdateBOBRequestResponse(p_sBankId varchar, p_sTxnRefNo varchar, p_sUserId varchar,
    p_sGroupId varchar, p_nRequestType int, p_nBlockedAmt double precision, p_nAvailBalance double precision,
    p_bResponseRecd boolean, p_sResponseCode varchar, p_sEnteredBy varchar, p_sBatchId varchar,
    p_nLedgerBalance double precision DEFAULT NULL)
RETURNS void
LANGUAGE plpgsql AS $$
DECLARE
    v_nId int;
BEGIN
    IF p_bResponseRecd THEN
        SELECT r.nId INTO v_nId FROM tbl_PGBOBRequest r
        WHERE r.sBankId = fn_PGBankId(p_sBankId) AND r.sTxnRefNo = p_sTxnRefNo
        ORDER BY r.nId DESC LIMIT 1;
        IF v_nId IS NOT NULL THEN
            UPDATE tbl_PGBOBRequest r SET
                sUserId        = COALESCE(NULLIF(p_sUserId, ''), r.sUserId),
                sGroupId       = COALESCE(NULLIF(p_sGroupId, ''), r.sGroupId),
                nBlockedAmt    = p_nBlockedAmt,
                nAvailBalance  = p_nAvailBalance,
                nLedgerBalance = p_nLedgerBalance,
                bResponseRecd  = true,
                sResponseCode  = p_sResponseCode,
                dResponseTime  = now()
            WHERE r.nId = v_nId;
            RETURN;
        END IF;
    END IF;
    INSERT INTO tbl_PGBOBRequest (sBankId, sTxnRefNo, sUserId, sGroupId, nRequestType, nBlockedAmt, nAvailBalance,
        nLedgerBalance, bResponseRecd, sResponseCode, sEnteredBy, sBatchId, dResponseTime)
    VALUES (fn_PGBankId(p_sBankId), p_sTxnRefNo, COALESCE(p_sUserId, ''), COALESCE(p_sGroupId, ''), p_nRequestType,
        p_nBlockedAmt, p_nAvailBalance, p_nLedgerBalance, COALESCE(p_bResponseRecd, false), p_sResponseCode,
        p_sEnteredBy, p_sBatchId, CASE WHEN p_bResponseRecd THEN now() END);
END
$$;

-- GetBalanceForSelectedProduct polls this for the balance-inquiry reply: the link status and the latest row of that bank
-- and reference. Always one row; amounts as stored (AXIS: paise). The reference alone picks the
-- row, so user, group, request type and the last flag are not needed.
CREATE FUNCTION stp_PGCheckIfBOBRequestProcessed(p_sBankId varchar, p_sTxnRefNo varchar, p_sUserId varchar,
    p_sGroupId varchar, p_nRequestType int, p_bFlag boolean DEFAULT true)
RETURNS TABLE ("bBOBTCPStatus" boolean, "bResponseRecd" boolean, "nLedgerBalance" double precision,
    "nAvailBalance" double precision, "nBlockedAmt" double precision)
LANGUAGE sql AS $$
    SELECT (SELECT s."bStatus" FROM stp_PGBOBCheckTCPConnection(p_sBankId) s),
           COALESCE(r.bResponseRecd, false),
           COALESCE(r.nLedgerBalance, 0), COALESCE(r.nAvailBalance, 0), COALESCE(r.nBlockedAmt, 0)
    FROM (SELECT 1) AS one
    LEFT JOIN LATERAL (
        SELECT q.bResponseRecd, q.nLedgerBalance, q.nAvailBalance, q.nBlockedAmt FROM tbl_PGBOBRequest q
        WHERE q.sBankId = fn_PGBankId(p_sBankId) AND q.sTxnRefNo = p_sTxnRefNo
        ORDER BY q.nId DESC LIMIT 1) r ON true
$$;

-- -------------------------------------------------------------------------------------
-- BOB / MELVAZO bank TCP link (BOBTCPService)
-- -------------------------------------------------------------------------------------
-- BOBTCPService records "MELVAZO"; these pass it on to the AXIS link's procedures, which store it as BOB
-- (read there by stp_PGBOBCheckTCPConnection("BOB") and by BOBPGRequest's request rows).
CREATE FUNCTION stp_PGUpdateMELVAZOConnectionDetails(p_sBankId varchar, p_bStatus boolean)
RETURNS void
LANGUAGE sql AS $$
    SELECT stp_PGUpdateBOBConnectionDetails(p_sBankId, p_bStatus)
$$;

-- The ISO 8583 reply (10 values: no batch, no ledger): updates BOBPGRequest's row "BOB" by
-- reference; F48's amounts are in rupees.
CREATE FUNCTION stp_PGUpdateMELVAZORequestResponse(p_sBankId varchar, p_sTxnRefNo varchar, p_sUserId varchar,
    p_sGroupId varchar, p_nRequestType int, p_nBlockedAmt double precision, p_nAvailBalance double precision,
    p_bResponseRecd boolean, p_sResponseCode varchar, p_sEnteredBy varchar)
RETURNS void
LANGUAGE sql AS $$
    SELECT stp_PGUpdateBOBRequestResponse(p_sBankId, p_sTxnRefNo, p_sUserId, p_sGroupId, p_nRequestType,
        p_nBlockedAmt, p_nAvailBalance, p_bResponseRecd, p_sResponseCode, p_sEnteredBy, NULL, NULL)
$$;

-- -------------------------------------------------------------------------------------
-- Bulk upload of PG limits (BulkUploadPGLimits)
-- The window copies a WebAdmin batch (stp_WAUploadDetailsForBulkPGLimits) into
-- tbl_PGBulkUploadPGLimits, reads back the rows to process, and per row: products other than
-- 7 and 8 get one limit packet per mapped periodicity (tbl_PGProductPeriodicity) on
-- NetNetService's queue once stp_PGInsertFundDetail has taken the reference; products 7 and 8
-- are allocated directly. The results come back as <PG><Txn …/></PG> XML and are written here
-- and to the WebAdmin rows.
-- -------------------------------------------------------------------------------------

-- Every product x version -> periodicity mapping (sProductId and sVersionNumber as text).
CREATE FUNCTION stp_PGGetAllMappedPeriodicities()
RETURNS TABLE ("sProductId" varchar, "sVersionNumber" varchar, "nPGPeriodicityId" bigint)
LANGUAGE sql
STABLE
AS $$
    SELECT m.sProductId, m.sVersionNumber, m.nPGPeriodicityId
      FROM tbl_PGProductPeriodicity m
     ORDER BY m.sProductId, m.sVersionNumber, m.nPGPeriodicityId;
$$;

-- The batch rows as copied by SqlBulkCopy (by column name, so the columns are quoted in the
-- code's spelling; sModifiedBy is fed from sEnteredBy). nAmount in rupees; nRecStatus,
-- nIsErrorRec and sErrorMsg as in WebAdmin's tbl_WABulkPGLimits (-1 waiting, 2 sent through
-- the queue, 0 allocated directly, 1 rejected); sUniqueId is the WebAdmin row's nId.
CREATE TABLE tbl_PGBulkUploadPGLimits (
    "nId"           integer       GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    "sUserId"       varchar(50)   NOT NULL,
    "sGroupId"      varchar(50)   NOT NULL,
    "nAmount"       numeric(18,2) NOT NULL,
    "nProductId"    integer       NOT NULL,
    "sManagerIP"    varchar(32)   NOT NULL,
    "sPGTxnRefNo"   varchar(20)   NOT NULL,
    "sPGBatchId"    varchar(50)   NOT NULL,
    "sUniqueId"     varchar(50)   NOT NULL,
    "sTranNo"       varchar(50),
    "nRecStatus"    integer       NOT NULL DEFAULT -1,
    "nIsErrorRec"   integer       NOT NULL DEFAULT 0,
    "sErrorMsg"     varchar(500),
    "sEnteredBy"    varchar(50),
    "sModifiedBy"   varchar(50),
    "dEntryDate"    timestamp     NOT NULL DEFAULT now(),
    "dModifiedDate" timestamp
);
CREATE INDEX ix_PGBulkUploadPGLimits_Batch ON tbl_PGBulkUploadPGLimits ("sPGBatchId", "sUniqueId");

-- The rows of a batch still to process: waiting, not rejected at upload, and only the latest
-- copy of each WebAdmin row (a batch taken again after a failure is copied again).
CREATE FUNCTION stp_PGGetSuccessRecordsForBulkPGLimits(p_sPGBatchId varchar)
RETURNS TABLE ("nId" integer, "sUserId" varchar, "sGroupId" varchar, "nProductId" integer,
               "sManagerIP" varchar, "nAmount" numeric, "sPGTxnRefNo" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT b."nId", b."sUserId", b."sGroupId", b."nProductId", b."sManagerIP", b."nAmount", b."sPGTxnRefNo"
      FROM tbl_PGBulkUploadPGLimits b
     WHERE b."sPGBatchId" = p_sPGBatchId
       AND b."nRecStatus" = -1 AND b."nIsErrorRec" = 0
       AND b."nId" = (SELECT max(l."nId")
                        FROM tbl_PGBulkUploadPGLimits l
                       WHERE l."sPGBatchId" = b."sPGBatchId" AND l."sUniqueId" = b."sUniqueId")
     ORDER BY b."nId";
$$;

-- One row per reference the bulk upload took; sTxnNo is unique.
CREATE TABLE tbl_PGFundDetail (
    nId        bigserial     PRIMARY KEY,
    sDealerId  varchar(50)   NOT NULL,
    sGroupId   varchar(50)   NOT NULL,
    sTxnNo     varchar(50)   NOT NULL UNIQUE,
    nAmount    numeric(18,2) NOT NULL,
    nProductId integer       NOT NULL,
    dEntryDate timestamp     NOT NULL DEFAULT now()
);

-- Takes a reference for a user's limit (amount in rupees): 1 when it is new, 0 when the
-- reference already exists here or as a bank request. For products other than 7 and 8 it also
-- opens the bank request (flag 'N', source 'BULKPGLIMIT') that NetNetService checks and flags
-- per periodicity when it forwards the limit packets (stp_PGCheckBankRequestFlag /
-- stp_PGUpdateBankRequestFlag); products 7 and 8 are allocated directly, nothing is forwarded.
CREATE FUNCTION stp_PGInsertFundDetail(
    p_DealerId  varchar,
    p_GroupId   varchar,
    p_TxnNo     varchar,
    p_Amount    numeric,
    p_ProductId integer)
RETURNS integer
LANGUAGE plpgsql
AS $$
DECLARE
    iInserted integer;
BEGIN
    IF EXISTS (SELECT 1 FROM tbl_PGBankRequest r WHERE r.sTxnRefNo = trim(p_TxnNo)) THEN
        RETURN 0;
    END IF;
    INSERT INTO tbl_PGFundDetail (sDealerId, sGroupId, sTxnNo, nAmount, nProductId)
    VALUES (trim(p_DealerId), trim(p_GroupId), trim(p_TxnNo), p_Amount, p_ProductId)
    ON CONFLICT (sTxnNo) DO NOTHING;
    GET DIAGNOSTICS iInserted = ROW_COUNT;
    IF iInserted = 0 THEN
        RETURN 0;
    END IF;
    IF p_ProductId NOT IN (7, 8) THEN
        INSERT INTO tbl_PGBankRequest (sTxnRefNo, sUserId, sGroupId, sTxnType, nAmount, nRequestedAmount,
                                       sAuthStatus, sSource, sProductId, sEnteredBy)
        VALUES (trim(p_TxnNo), trim(p_DealerId), trim(p_GroupId), 'LIMIT', p_Amount, p_Amount,
                'N', 'BULKPGLIMIT', p_ProductId::varchar, trim(p_DealerId));
    END IF;
    RETURN 1;
END;
$$;

-- The WebAdmin batch rows (WebAdmin's tbl_WABulkPGLimits), reached through postgres_fdw so
-- that the results below reach the rows the site shows. The server is this cluster (its own
-- port, the local socket, libpq's default user: the server's account).
CREATE EXTENSION IF NOT EXISTS postgres_fdw;
DO $$
BEGIN
    EXECUTE format('CREATE SERVER srv_WebAdmin FOREIGN DATA WRAPPER postgres_fdw OPTIONS (dbname %L, port %L)',
                   'webadmin', current_setting('port'));
END;
$$;
CREATE USER MAPPING FOR PUBLIC SERVER srv_WebAdmin;
CREATE FOREIGN TABLE fdw_WABulkPGLimits (
    nId          integer,
    sPGBatchId   varchar(50),
    nRecStatus   integer,
    nIsErrorRec  integer,
    sErrorMsg    varchar(500),
    dLastUpdated timestamp
) SERVER srv_WebAdmin OPTIONS (table_name 'tbl_wabulkpglimits');

-- The results of up to 40 rows: <PG><Txn Id="nId" PGNo="reference" Stat="2|0|1" Err="0"
-- Desc="…" />…</PG>. Each row (by nId and reference) takes its status, error flag and message,
-- here and in WebAdmin.
CREATE FUNCTION stp_PGUpdateRecordsForBulkPGLimits(p_sXML text)
RETURNS void
LANGUAGE sql
AS $$
    WITH x AS (
        SELECT t.nId, t.sPGNo, t.nStat, t.nErr, coalesce(t.sDesc, '') AS sDesc
          FROM XMLTABLE('/PG/Txn' PASSING CAST(p_sXML AS xml)
                        COLUMNS nId   integer      PATH '@Id',
                                sPGNo varchar      PATH '@PGNo',
                                nStat integer      PATH '@Stat',
                                nErr  integer      PATH '@Err',
                                sDesc varchar(500) PATH '@Desc') t
    ), u AS (
        UPDATE tbl_PGBulkUploadPGLimits b
           SET "nRecStatus" = x.nStat, "nIsErrorRec" = x.nErr, "sErrorMsg" = x.sDesc, "dModifiedDate" = now()
          FROM x
         WHERE b."nId" = x.nId AND b."sPGTxnRefNo" = x.sPGNo
        RETURNING b."sPGBatchId", b."sUniqueId", b."nRecStatus", b."nIsErrorRec", b."sErrorMsg"
    )
    UPDATE fdw_WABulkPGLimits w
       SET nRecStatus = u."nRecStatus", nIsErrorRec = u."nIsErrorRec", sErrorMsg = u."sErrorMsg", dLastUpdated = now()
      FROM u
     WHERE w.nId = u."sUniqueId"::integer AND w.sPGBatchId = u."sPGBatchId";
$$;

-- -------------------------------------------------------------------------------------
-- GTD auto fund hold (AutoFundnStockHoldForGTD)
-- -------------------------------------------------------------------------------------

-- The BOB hold requests of one GTD batch ("GTC_yyyyMMddHHmmss", BOBPGRequest's request rows, written
-- today) with their replies: every reference of the batch, one row each (the latest request
-- row of a reference). sResponseCode "000" = held; sResponseDesc the code's meaning
-- (tbl_PGBankResponseCode, fund-hold batch upload section; '' while no reply came).
CREATE FUNCTION stp_PGCheckIfTodaysBOBRequestProcessed(p_BatchId varchar)
RETURNS TABLE ("sTxnRefNo" varchar, "bResponseRecd" boolean, "sResponseCode" varchar, "sResponseDesc" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT r.sTxnRefNo::varchar, r.bResponseRecd,
           coalesce(r.sResponseCode, '')::varchar,
           (CASE WHEN NOT r.bResponseRecd THEN ''
                 ELSE coalesce(c.sResponseDesc, 'Response Code - ' || coalesce(r.sResponseCode, '')) END)::varchar
      FROM (SELECT DISTINCT ON (q.sTxnRefNo) q.sTxnRefNo, q.bResponseRecd, q.sResponseCode
              FROM tbl_PGBOBRequest q
             WHERE q.sBankId = 'BOB' AND q.sBatchId = trim(p_BatchId) AND q.dRequestTime >= current_date
             ORDER BY q.sTxnRefNo, q.nId DESC) r
      LEFT JOIN tbl_PGBankResponseCode c ON c.sResponseCode = r.sResponseCode
     ORDER BY r.sTxnRefNo;
$$;

-- The GTD window's fund-hold results, copied BY POSITION (column order matters): source
-- columns 0-13 go to 1-14; nId (0) and dEntryDate (15) are not copied. nAmount in rupees
-- (the window sends "0.00" text); nStatus 1 held, 0 failed (sReason the bank's description);
-- sTxnDate as the window writes it ('dd MMM yyyy HH:mm:ss').
CREATE TABLE tbl_PGGTDFundHoldRequests (
    nId             integer       GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    sUserId         varchar(50),
    sGroupId        varchar(50),
    sBankId         varchar(20),
    sTxnRefNo       varchar(50),
    sAccountNo      varchar(50),
    nAmount         numeric(18,2),
    nStatus         integer,
    sProductId      varchar(10),
    sManagerIP      varchar(32),
    sManagerVersion varchar(20),
    sBatchId        varchar(50),
    sReason         varchar(500),
    sEnteredBy      varchar(50),
    sTxnDate        varchar(30),
    dEntryDate      timestamp     NOT NULL DEFAULT now()
);

-- End of PaymentGateway.sql
