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
-- NetNetService: fund allocation and withdrawal status on the manager side
-- -------------------------------------------------------------------------------------

-- Fund allocations the gateway made for the manager's users: one row per allocation.
-- nProductId is the fund type (NetNetService passes 1) or the product (the fund jobs);
-- nAmount in hundredths (paise), negative for a fund-allocation (FA) withdrawal; sMode 'PG'
-- or 'FA'; nPeriodicity only for FA requests from NetNetService.
CREATE TABLE tbl_PGFundAllocationRequest (
    nId          bigserial        PRIMARY KEY,
    nProductId   integer          NOT NULL,
    sUserId      varchar(50)      NOT NULL,
    nAmount      double precision NOT NULL,
    sTxnRefNo    varchar(50)      NOT NULL,
    sMode        varchar(2)       NOT NULL,
    sEnteredBy   varchar(50)      NOT NULL,
    sGroupId     varchar(50)      NOT NULL,
    nPeriodicity bigint,
    dEntryDate   timestamp        NOT NULL DEFAULT now()
);

-- 7 values (fund type/product, user/member, amount, reference, mode 'PG'/'FA', entered by,
-- group/client) or 8 (NetNetService's FA requests add the periodicity). NetNetService passes
-- the member code again as the 6th value (entered by).
CREATE FUNCTION stp_PGInsertFundAllocationRequest(
    p_ProductId   integer,
    p_UserId      varchar,
    p_Amount      double precision,
    p_TxnRefNo    varchar,
    p_Mode        varchar,
    p_EnteredBy   varchar,
    p_GroupId     varchar,
    p_Periodicity bigint DEFAULT NULL)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGFundAllocationRequest
        (nProductId, sUserId, nAmount, sTxnRefNo, sMode, sEnteredBy, sGroupId, nPeriodicity)
    VALUES
        (p_ProductId, trim(p_UserId), p_Amount, trim(p_TxnRefNo), trim(p_Mode), trim(p_EnteredBy),
         trim(p_GroupId), p_Periodicity);
$$;

-- Status of the users' fund withdrawal requests ('C' once the gateway has passed the
-- withdrawal on to the manager), one row per member and reference.
CREATE TABLE tbl_PGFundWithdrawalStatus (
    sUserId      varchar(50) NOT NULL,
    sTxnRefNo    varchar(50) NOT NULL,
    sStatusFlag  varchar(1)  NOT NULL,
    dLastUpdated timestamp   NOT NULL DEFAULT now(),
    PRIMARY KEY (sUserId, sTxnRefNo)
);

-- NetNetService, after forwarding a packet whose system flag is 'C': member code, reference,
-- flag. The row is added when the manager has none for that reference.
CREATE FUNCTION stp_PGUpdateFundWithdrawalStatus(p_UserId varchar, p_TxnRefNo varchar, p_StatusFlag varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_PGFundWithdrawalStatus (sUserId, sTxnRefNo, sStatusFlag)
    VALUES (trim(p_UserId), trim(p_TxnRefNo), trim(p_StatusFlag))
    ON CONFLICT (sUserId, sTxnRefNo) DO UPDATE
       SET sStatusFlag = EXCLUDED.sStatusFlag, dLastUpdated = now();
$$;

-- -------------------------------------------------------------------------------------
-- Fund upload, bulk PG limits and GTD: fund allocation and periodicity mapping (manager-side copies)
-- -------------------------------------------------------------------------------------

-- Fund allocation (shared by the fund jobs): the manager-side copy of PaymentGateway's
-- limit-update rows, one per (reference, periodicity); nCashCollateral in hundredths (paise);
-- nStatus the manager's result: -1 not known yet, 1 done, anything else failed (sErrorDesc).
-- (The allocation rows are tbl_PGFundAllocationRequest in the NetNetService section.)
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

-- 9 values as PaymentGateway's: product, periodicity, dealer, group, amount (paise),
-- reference, flag, entered by, manager version. A recorded reference and periodicity keeps
-- its first row.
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
-- AXIS fund-hold batch upload (clsFundUploadHoldProcessor): manager-side reversal
-- (also called by the GTD fund hold)
-- -------------------------------------------------------------------------------------

-- As PaymentGateway's: user, group, fund type (1), reference, amount (paise). Every allocation
-- of the reference for that user and group goes (NetNetService records one per forwarded
-- limit packet); the fund type and amount only describe it.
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
-- GTD orders needing fund or stock hold
-- -------------------------------------------------------------------------------------

-- The manager's GTD (good-till-date) orders: an open order whose validity reaches today needs,
-- once a day, a fund hold at the bank (buy: quantity x price) or a stock hold at the depository
-- (sell: quantity of the ISIN). sBuySell 'B'/'S'; sStatus 'OPEN' while it is live.
CREATE TABLE tbl_GTDOrder (
    nOrderNo    bigserial     PRIMARY KEY,
    sUserId     varchar(50)   NOT NULL,
    sGroupId    varchar(50)   NOT NULL,
    sDealerCode varchar(20)   NOT NULL DEFAULT '',
    sBuySell    varchar(1)    NOT NULL CHECK (sBuySell IN ('B', 'S')),
    sISINCode   varchar(12)   NOT NULL DEFAULT '',
    nQuantity   integer       NOT NULL,
    nPrice      numeric(18,2) NOT NULL DEFAULT 0,
    dValidTill  date          NOT NULL,
    sStatus     varchar(10)   NOT NULL DEFAULT 'OPEN',
    dOrderTime  timestamp     NOT NULL DEFAULT now()
);

-- The clients' demat accounts at the depository banks (sDPId the 8-character DP id,
-- sDPClientId the client id there): the beneficiary id of a sell order's stock hold, and the
-- client a depository reply names (stp_GetODINDPGatewayDetails). The GTD users of the shipped
-- depository holdings (stubs/StandIns/data/bobdp-holdings.txt, DPGateway's tbl_DPUserMap).
CREATE TABLE tbl_ClientDPAccount (
    sClientId   varchar(50) NOT NULL,
    sGroupId    varchar(50) NOT NULL,
    sDPBankId   varchar(20) NOT NULL,
    sDPId       varchar(8)  NOT NULL,
    sDPClientId varchar(20) NOT NULL,
    PRIMARY KEY (sClientId, sGroupId, sDPBankId)
);

INSERT INTO tbl_ClientDPAccount (sClientId, sGroupId, sDPBankId, sDPId, sDPClientId) VALUES
    ('GTDUSER1', 'GTDGRP', 'BOB', '12033200', '00012345'),
    ('GTDUSER2', 'GTDGRP', 'BOB', '12033200', '00067890');

-- The open GTD orders, two result sets with fixed column types (the window merges every
-- manager's sets): buys per user (amount = quantity x price, rupees; nProductId the window's
-- default product) and sells per user and ISIN with the client's BOB beneficiary id (DP id +
-- client id, '' when the client has no demat account there).
CREATE FUNCTION stp_ODINGetGTDFundAndStockData(p_ManagerIP varchar, p_ProductId integer DEFAULT NULL)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    curBuys  refcursor;
    curSells refcursor;
BEGIN
    OPEN curBuys FOR
        SELECT o.sUserId::varchar AS "sUserId", o.sGroupId::varchar AS "sGroupId",
               sum(o.nQuantity * o.nPrice)::numeric(18,2) AS "nAmount",
               coalesce(p_ProductId, 0)::integer AS "nProductId", p_ManagerIP::varchar AS "sManagerIP"
          FROM tbl_GTDOrder o
         WHERE o.sBuySell = 'B' AND o.sStatus = 'OPEN' AND o.dValidTill >= current_date
         GROUP BY o.sUserId, o.sGroupId
         ORDER BY o.sUserId, o.sGroupId;
    RETURN NEXT curBuys;

    OPEN curSells FOR
        SELECT o.sUserId::varchar AS "sUserId", o.sGroupId::varchar AS "sGroupId",
               max(o.sDealerCode)::varchar AS "sDealerCode", sum(o.nQuantity)::integer AS "nQuantity",
               coalesce(a.sDPId || a.sDPClientId, '')::varchar AS "sDPBeneficiaryId",
               o.sISINCode::varchar AS "sISINCode", o.sISINCode::varchar AS "sISIN",
               p_ManagerIP::varchar AS "sManagerIP"
          FROM tbl_GTDOrder o
          LEFT JOIN tbl_ClientDPAccount a
            ON a.sClientId = o.sUserId AND a.sGroupId = o.sGroupId AND a.sDPBankId = 'BOB'
         WHERE o.sBuySell = 'S' AND o.sStatus = 'OPEN' AND o.dValidTill >= current_date
         GROUP BY o.sUserId, o.sGroupId, o.sISINCode, a.sDPId, a.sDPClientId
         ORDER BY o.sUserId, o.sGroupId, o.sISINCode;
    RETURN NEXT curSells;
END;
$$;

-- -------------------------------------------------------------------------------------
-- DP bank reply: DP client to ODIN user/group
-- -------------------------------------------------------------------------------------

-- The ODIN client of a DP client id (or whole client key), from tbl_ClientDPAccount (GTD
-- section). The other two values (the reply passes '') are not used. No row when unknown.
CREATE FUNCTION stp_GetODINDPGatewayDetails(p_DPClientId varchar, p_Value2 varchar DEFAULT '', p_Value3 varchar DEFAULT '')
RETURNS TABLE ("sClientId" varchar, "sGroupId" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT a.sClientId, a.sGroupId
      FROM tbl_ClientDPAccount a
     WHERE a.sDPClientId = trim(p_DPClientId) OR a.sDPId || a.sDPClientId = trim(p_DPClientId)
     ORDER BY a.sDPBankId
     LIMIT 1;
$$;

-- End of ODIN.sql
