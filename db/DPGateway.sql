-- =====================================================================================
-- DPGateway database (PostgreSQL database "dpgateway")
-- Reached by the program through GenericConfigManager.DPGATEWAY_CONN_STRING
-- (Initial Catalog=DPGateway) and the SQL Server stand-in. Loaded by db/recreate.sh.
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
-- NetNetService: DP request status flags
-- -------------------------------------------------------------------------------------

-- DP bank requests: one row per ISIN line of a hold request to a depository bank
-- (clsDPSendRequest.InsertDPBankRequest and stp_InsertDPBankRequest, written with the GTD
-- stock hold). Columns, in stp_InsertDPBankRequest's order:
--   sAppId, sMessageValue (message type, e.g. HARQ), sTxnRefNo (numeric, from
--   GetDPTransactionRefNo), sUserId, sGroupId, sDealerCode, sManagerIP (WebAdmin sManagerIP),
--   sExchange, sDPBankId, sDPClientId, sDPBeneficiaryId (the 8-character DP id),
--   sISIN, nQuantity, sSource ('GTD'); then sBatchId, sEnteredBy and the dates.
-- sStatusFlag: 'N' when written; 'Y' once the collateral allocation for it (the 30007
-- packet of clsDPOMSRequest, same reference, user, group and ISIN) has reached the ODIN
-- manager; 'E' done while the gateway service was down (NetNetService ignores it).
CREATE TABLE tbl_DPBankRequest (
    sTxnRefNo        varchar(50)  NOT NULL,
    sISIN            varchar(20)  NOT NULL,
    sAppId           varchar(20)  NOT NULL DEFAULT '',
    sMessageValue    varchar(20)  NOT NULL DEFAULT '',
    sUserId          varchar(50)  NOT NULL DEFAULT '',
    sGroupId         varchar(50)  NOT NULL DEFAULT '',
    sDealerCode      varchar(50)  NOT NULL DEFAULT '',
    sManagerIP       varchar(32)  NOT NULL DEFAULT '',
    sExchange        varchar(10)  NOT NULL DEFAULT '',
    sDPBankId        varchar(20)  NOT NULL DEFAULT '',
    sDPClientId      varchar(20)  NOT NULL DEFAULT '',
    sDPBeneficiaryId varchar(20)  NOT NULL DEFAULT '',
    nQuantity        integer      NOT NULL DEFAULT 0,
    sSource          varchar(20)  NOT NULL DEFAULT '',
    sBatchId         varchar(50)  NOT NULL DEFAULT '',
    sStatusFlag      varchar(1)   NOT NULL DEFAULT 'N',
    sEnteredBy       varchar(50)  NOT NULL DEFAULT '',
    dRequestDate     timestamp    NOT NULL DEFAULT now(),
    dLastUpdated     timestamp    NOT NULL DEFAULT now(),
    PRIMARY KEY (sTxnRefNo, sISIN)
);

-- Has this DP request already gone to the ODIN manager? NetNetService reads the three keys
-- from the 30007 packet: "investor id" = the user, "BO id" = the group, "identification
-- number" = the ISIN (where clsDPOMSRequest writes them), and the reference. The flag, or ''
-- when there is no such request (forwarded all the same).
CREATE FUNCTION stp_DPCheckBankRequestFlag(p_InvestorId varchar, p_InvestorBOId varchar, p_InvestorIdentificationNumber varchar, p_TxnRefNo varchar)
RETURNS varchar
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce((SELECT trim(d.sStatusFlag)
                       FROM tbl_DPBankRequest d
                      WHERE d.sTxnRefNo = trim(p_TxnRefNo)
                        AND d.sUserId   = trim(p_InvestorId)
                        AND d.sGroupId  = trim(p_InvestorBOId)
                        AND d.sISIN     = trim(p_InvestorIdentificationNumber)
                      LIMIT 1), '')::varchar;
$$;

-- Sets the flag of that request (same keys as stp_DPCheckBankRequestFlag).
CREATE FUNCTION stp_DPUpdateResponseStatus(p_InvestorId varchar, p_InvestorBOId varchar, p_InvestorIdentificationNumber varchar, p_TxnRefNo varchar, p_StatusFlag varchar)
RETURNS void
LANGUAGE sql
AS $$
    UPDATE tbl_DPBankRequest
       SET sStatusFlag = trim(p_StatusFlag), dLastUpdated = now()
     WHERE sTxnRefNo = trim(p_TxnRefNo)
       AND sUserId   = trim(p_InvestorId)
       AND sGroupId  = trim(p_InvestorBOId)
       AND sISIN     = trim(p_InvestorIdentificationNumber);
$$;

-- -------------------------------------------------------------------------------------
-- GTD stock hold: DP bank details and stock-hold requests
-- -------------------------------------------------------------------------------------

-- The depository banks the GTD window sends stock holds to: the broker's relation id and
-- broker (system) id at the bank and the URL that takes the hold requests (?XMLDATA=<DPIF XML>,
-- GET or POST per DP_BOB_REQUEST_METHOD). BOB: the depository route of StandIns http.
CREATE TABLE tbl_DPBankDetails (
    sDPBankId   varchar(20)  PRIMARY KEY,
    sRelationId varchar(50)  NOT NULL DEFAULT '',
    sBrokerId   varchar(50)  NOT NULL DEFAULT '',
    sDPHoldURL  varchar(500) NOT NULL DEFAULT ''
);

INSERT INTO tbl_DPBankDetails (sDPBankId, sRelationId, sBrokerId, sDPHoldURL) VALUES
    ('BOB', 'BOBREL01', 'BRK00001', 'http://127.0.0.1:18080/bobdp/hold');

-- The bank's details. Always one row (the window reads Rows[0] unchecked): blanks for a bank
-- without a row.
CREATE FUNCTION stp_GetDPDetails(p_DPBankId varchar)
RETURNS TABLE ("sRelationId" varchar, "sBrokerId" varchar, "sDPHoldURL" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce(d.sRelationId, '')::varchar, coalesce(d.sBrokerId, '')::varchar, coalesce(d.sDPHoldURL, '')::varchar
      FROM (SELECT 1) AS one
      LEFT JOIN tbl_DPBankDetails d ON d.sDPBankId = trim(p_DPBankId);
$$;

-- Transaction reference numbers of DP hold requests (clsDPSendRequest.GetDPTransactionRefNo):
-- numeric and below 2^31, because the reference goes to the ODIN manager as a 4-byte number
-- in the 30007 allocation packet (and comes back from the bank as CREFNO).
CREATE SEQUENCE seq_DPTransactionRefNo AS integer START WITH 100001 NO CYCLE;

-- The next reference, as text. p_AppId (the caller passes '') is not used.
CREATE FUNCTION stp_GetDPTransactionRefNo(p_AppId varchar DEFAULT '')
RETURNS varchar
LANGUAGE sql
AS $$
    SELECT nextval('seq_DPTransactionRefNo')::varchar;
$$;

-- One request row per ISIN line (tbl_DPBankRequest, NetNetService section). The 17 values of
-- clsDPSendRequest.InsertDPBankRequest (and of AllDPResponse's UCO hold-sync mirror): app id,
-- message (HARQ), reference, user, group, dealer code, manager IP, exchange, DP bank, DP client
-- id, DP id (8 characters), scrip name, ISIN, quantity, allow-part, duplicate flag, source;
-- the GTD window's batch id after them. Scrip name, allow-part and duplicate flag are not kept.
-- A reference and ISIN already recorded keeps its first row.
CREATE FUNCTION stp_InsertDPBankRequest(
    p_AppId         varchar,
    p_MessageValue  varchar,
    p_TxnRefNo      varchar,
    p_UserId        varchar,
    p_GroupId       varchar,
    p_DealerCode    varchar,
    p_ManagerIP     varchar,
    p_Exchange      varchar,
    p_DPBankId      varchar,
    p_DPClientId    varchar,
    p_DPBeneficiaryId varchar,
    p_ScripName     varchar,
    p_ISIN          varchar,
    p_Quantity      integer,
    p_AllowPart     varchar,
    p_DuplicateFlag varchar,
    p_Source        varchar,
    p_BatchId       varchar DEFAULT '')
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPBankRequest
        (sTxnRefNo, sISIN, sAppId, sMessageValue, sUserId, sGroupId, sDealerCode, sManagerIP, sExchange,
         sDPBankId, sDPClientId, sDPBeneficiaryId, nQuantity, sSource, sBatchId, sEnteredBy)
    VALUES
        (trim(p_TxnRefNo), trim(p_ISIN), trim(coalesce(p_AppId, '')), trim(coalesce(p_MessageValue, '')),
         trim(coalesce(p_UserId, '')), trim(coalesce(p_GroupId, '')), trim(coalesce(p_DealerCode, '')),
         trim(coalesce(p_ManagerIP, '')), trim(coalesce(p_Exchange, '')), trim(coalesce(p_DPBankId, '')),
         trim(coalesce(p_DPClientId, '')), trim(coalesce(p_DPBeneficiaryId, '')), coalesce(p_Quantity, 0),
         trim(coalesce(p_Source, '')), trim(coalesce(p_BatchId, '')), 'PGService')
    ON CONFLICT (sTxnRefNo, sISIN) DO NOTHING;
$$;

-- The GTD window's stock-hold results, copied BY POSITION (column order matters): source
-- columns 0-13 go to 1-5 and 7-15; nId (0) and dEntryDate (6) are not copied. nStatus 1 held,
-- 0 failed (sReason: the bank's description or the window's reason); sTxnRefNo '' for a row
-- refused before it was numbered; sTxnDate as the window writes it ('dd MMM yyyy HH:mm:ss').
CREATE TABLE tbl_DPGTDStockHoldRequests (
    nId              integer      GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
    sUserId          varchar(50),
    sGroupId         varchar(50),
    sBankId          varchar(20),
    sTxnRefNo        varchar(50),
    sDPBeneficiaryId varchar(20),
    dEntryDate       timestamp    NOT NULL DEFAULT now(),
    sISIN            varchar(20),
    nQuantity        integer,
    nStatus          integer,
    sManagerIP       varchar(32),
    sManagerVersion  varchar(20),
    sBatchId         varchar(50),
    sReason          varchar(500),
    sEnteredBy       varchar(50),
    sTxnDate         varchar(30)
);

-- -------------------------------------------------------------------------------------
-- DP bank reply (AllDPResponse, clsDPResponse)
-- -------------------------------------------------------------------------------------

-- DP users: which PG user and group a depository client is (sDPId the 8-character DP id,
-- sDPClientId the client id there; together the client key / demat account). The shipped rows
-- are the GTD users of the ODIN manager's database and of the depository stand-in's holdings
-- (stubs/StandIns/data/bobdp-holdings.txt).
CREATE TABLE tbl_DPUserMap (
    sDPBankId   varchar(20) NOT NULL,
    sDPId       varchar(8)  NOT NULL,
    sDPClientId varchar(20) NOT NULL,
    sUserId     varchar(50) NOT NULL,
    sGroupId    varchar(50) NOT NULL,
    PRIMARY KEY (sDPBankId, sDPId, sDPClientId)
);

INSERT INTO tbl_DPUserMap (sDPBankId, sDPId, sDPClientId, sUserId, sGroupId) VALUES
    ('BOB', '12033200', '00012345', 'GTDUSER1', 'GTDGRP'),
    ('BOB', '12033200', '00067890', 'GTDUSER2', 'GTDGRP');

-- The user of a DP client (its client id, or the whole client key); p_DPBankId and p_UserId
-- narrow it when not ''. sDPClientId comes back as the demat account (DP id + client id).
CREATE FUNCTION stp_GetDPUserDetails(p_DPClientId varchar, p_DPBankId varchar DEFAULT '', p_UserId varchar DEFAULT '')
RETURNS TABLE ("sUserId" varchar, "sGroupId" varchar, "sDPClientId" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT m.sUserId, m.sGroupId, (m.sDPId || m.sDPClientId)::varchar
      FROM tbl_DPUserMap m
     WHERE (m.sDPClientId = trim(p_DPClientId) OR m.sDPId || m.sDPClientId = trim(p_DPClientId))
       AND (coalesce(trim(p_DPBankId), '') = '' OR m.sDPBankId = trim(p_DPBankId))
       AND (coalesce(trim(p_UserId), '') = '' OR m.sUserId = trim(p_UserId))
     ORDER BY m.sDPBankId, m.sDPId
     LIMIT 1;
$$;

-- The holding view: what the depository banks hold for the broker, per DP client and ISIN
-- (nHoldQty: shares put on hold by successful HARP replies, added up).
CREATE TABLE tbl_DPHoldingView (
    sDPBankId    varchar(20) NOT NULL,
    sDPId        varchar(8)  NOT NULL,
    sDPClientId  varchar(20) NOT NULL,
    sISIN        varchar(20) NOT NULL,
    sUserId      varchar(50) NOT NULL,
    sGroupId     varchar(50) NOT NULL,
    nHoldQty     integer     NOT NULL DEFAULT 0,
    dLastUpdated timestamp   NOT NULL DEFAULT now(),
    PRIMARY KEY (sDPBankId, sDPId, sDPClientId, sISIN)
);

-- A successful hold: user, group, DP bank, DP client id, DP id, ISIN, quantity held.
CREATE FUNCTION stp_UpdateHoldingView(p_UserId varchar, p_GroupId varchar, p_DPBankId varchar, p_DPClientId varchar,
    p_DPBeneficiaryId varchar, p_ISIN varchar, p_Quantity integer)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPHoldingView (sDPBankId, sDPId, sDPClientId, sISIN, sUserId, sGroupId, nHoldQty)
    VALUES (trim(p_DPBankId), trim(p_DPBeneficiaryId), trim(p_DPClientId), trim(p_ISIN), trim(p_UserId),
            trim(p_GroupId), p_Quantity)
    ON CONFLICT (sDPBankId, sDPId, sDPClientId, sISIN) DO UPDATE
       SET nHoldQty = tbl_DPHoldingView.nHoldQty + EXCLUDED.nHoldQty,
           sUserId = EXCLUDED.sUserId, sGroupId = EXCLUDED.sGroupId, dLastUpdated = now();
$$;

-- The depository banks' replies, one row per ISIN. sResponseType '1' HARP / '2' HRRP (or the
-- bank's message value); nResponseCode 0 success, 1 failure.
CREATE TABLE tbl_DPBankResponse (
    nId              bigserial    PRIMARY KEY,
    sAppId           varchar(20)  NOT NULL DEFAULT '',
    sResponseType    varchar(20)  NOT NULL DEFAULT '',
    sTxnRefNo        varchar(50)  NOT NULL DEFAULT '',
    sUserId          varchar(50)  NOT NULL DEFAULT '',
    sGroupId         varchar(50)  NOT NULL DEFAULT '',
    sExchange        varchar(10)  NOT NULL DEFAULT '',
    sDPBankId        varchar(20)  NOT NULL DEFAULT '',
    sDPClientId      varchar(20)  NOT NULL DEFAULT '',
    sDPBeneficiaryId varchar(20)  NOT NULL DEFAULT '',
    sISIN            varchar(20)  NOT NULL DEFAULT '',
    nQuantity        integer      NOT NULL DEFAULT 0,
    sBankRefNo       varchar(50)  NOT NULL DEFAULT '',
    nResponseCode    integer      NOT NULL,
    sResponseMsg     varchar(200) NOT NULL DEFAULT '',
    sRespCode        varchar(20)  NOT NULL DEFAULT '',
    dEntryDate       timestamp    NOT NULL DEFAULT now()
);

-- 15 values: app id, response type, reference, user, group, exchange, DP bank, DP client id,
-- DP id, ISIN, quantity, bank reference, 0/1, 'HOLD RESPONSE SUCCESS'/'…FAILURE', code text.
CREATE FUNCTION stp_InsertDPBankResponse(p_AppId varchar, p_ResponseType varchar, p_TxnRefNo varchar,
    p_UserId varchar, p_GroupId varchar, p_Exchange varchar, p_DPBankId varchar, p_DPClientId varchar,
    p_DPBeneficiaryId varchar, p_ISIN varchar, p_Quantity integer, p_BankRefNo varchar,
    p_ResponseCode integer, p_ResponseMsg varchar, p_RespCode varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPBankResponse (sAppId, sResponseType, sTxnRefNo, sUserId, sGroupId, sExchange, sDPBankId,
        sDPClientId, sDPBeneficiaryId, sISIN, nQuantity, sBankRefNo, nResponseCode, sResponseMsg, sRespCode)
    VALUES (trim(coalesce(p_AppId, '')), trim(coalesce(p_ResponseType, '')), trim(coalesce(p_TxnRefNo, '')),
        trim(coalesce(p_UserId, '')), trim(coalesce(p_GroupId, '')), trim(coalesce(p_Exchange, '')),
        trim(coalesce(p_DPBankId, '')), trim(coalesce(p_DPClientId, '')), trim(coalesce(p_DPBeneficiaryId, '')),
        trim(coalesce(p_ISIN, '')), coalesce(p_Quantity, 0), trim(coalesce(p_BankRefNo, '')), p_ResponseCode,
        trim(coalesce(p_ResponseMsg, '')), trim(coalesce(p_RespCode, '')));
$$;

-- Which manager and dealer code get the allocation for a reply (the request's reference and
-- ISIN). No row when there is no such request.
CREATE FUNCTION stp_GetDPOMSDetails(p_TxnRefNo varchar, p_ISIN varchar)
RETURNS TABLE ("sManagerId" varchar, "sDealerCode" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT r.sManagerIP, r.sDealerCode
      FROM tbl_DPBankRequest r
     WHERE r.sTxnRefNo = trim(p_TxnRefNo) AND r.sISIN = trim(p_ISIN);
$$;

-- Where the user's latest DP request came from: its source and message. Always one row
-- (blanks for a user without requests).
CREATE FUNCTION stp_DPGetRequestInitiatedFrom(p_UserId varchar, p_GroupId varchar)
RETURNS TABLE ("sCallingProduct" varchar, "sCallingPage" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT coalesce(r.sSource, '')::varchar, coalesce(r.sMessageValue, '')::varchar
      FROM (SELECT 1) AS one
      LEFT JOIN LATERAL (SELECT q.sSource, q.sMessageValue
                           FROM tbl_DPBankRequest q
                          WHERE q.sUserId = trim(p_UserId) AND q.sGroupId = trim(p_GroupId)
                          ORDER BY q.dRequestDate DESC
                          LIMIT 1) r ON true;
$$;

-- -------------------------------------------------------------------------------------
-- DP collateral allocation to the manager (clsDPOMSRequest)
-- -------------------------------------------------------------------------------------

-- The collateral allocations sent to the ODIN managers (the 30007 packets), one row each.
CREATE TABLE tbl_DPOMSRequest (
    nId                  bigserial        PRIMARY KEY,
    sTxnRefNo            varchar(50)      NOT NULL,
    sDealerId            varchar(50)      NOT NULL DEFAULT '',
    sGroupId             varchar(50)      NOT NULL DEFAULT '',
    sDealerCode          varchar(50)      NOT NULL DEFAULT '',
    sMGRDealerId         varchar(50)      NOT NULL DEFAULT '',
    sManagerId           varchar(32)      NOT NULL DEFAULT '',
    sExchange            varchar(10)      NOT NULL DEFAULT '',
    sDPBankId            varchar(20)      NOT NULL DEFAULT '',
    sDPBeneficiaryId     varchar(20)      NOT NULL DEFAULT '',
    sISIN                varchar(20)      NOT NULL DEFAULT '',
    nIncrementalQuantity integer          NOT NULL DEFAULT 0,
    nCollateralQuantity  integer          NOT NULL DEFAULT 0,
    nCollateralPrice     double precision NOT NULL DEFAULT 0,
    nHaircutPercentage   integer          NOT NULL DEFAULT 0,
    nDPMessageCode       integer          NOT NULL,
    sDesc                varchar(200)     NOT NULL DEFAULT '',
    dEntryDate           timestamp        NOT NULL DEFAULT now()
);

-- 16 values, in the order of clsDPOMSRequest's text call (run inside its transaction).
CREATE FUNCTION stp_InsertDPOMSRequest(p_TxnRefNo varchar, p_DealerId varchar, p_GroupId varchar,
    p_DealerCode varchar, p_MGRDealerId varchar, p_ManagerId varchar, p_Exchange varchar, p_DPBankId varchar,
    p_DPBeneficiaryId varchar, p_ISIN varchar, p_IncrementalQuantity integer, p_CollateralQuantity integer,
    p_CollateralPrice double precision, p_HaircutPercentage integer, p_DPMessageCode integer, p_Desc varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPOMSRequest (sTxnRefNo, sDealerId, sGroupId, sDealerCode, sMGRDealerId, sManagerId, sExchange,
        sDPBankId, sDPBeneficiaryId, sISIN, nIncrementalQuantity, nCollateralQuantity, nCollateralPrice,
        nHaircutPercentage, nDPMessageCode, sDesc)
    VALUES (trim(p_TxnRefNo), trim(p_DealerId), trim(p_GroupId), trim(p_DealerCode), trim(p_MGRDealerId),
        trim(p_ManagerId), trim(p_Exchange), trim(p_DPBankId), trim(p_DPBeneficiaryId), trim(p_ISIN),
        p_IncrementalQuantity, p_CollateralQuantity, p_CollateralPrice, p_HaircutPercentage, p_DPMessageCode,
        trim(p_Desc));
$$;

-- Has the allocation of a reference reached the manager? Always one row: "sStatus" '1' once
-- NetNetService has flagged its request 'Y', else '0'; "sAllocationTxnNo" the reference.
CREATE FUNCTION stp_GetDPTransactionId(p_TxnRefNo varchar)
RETURNS TABLE ("sStatus" varchar, "sAllocationTxnNo" varchar)
LANGUAGE sql
STABLE
AS $$
    SELECT (CASE WHEN EXISTS (SELECT 1 FROM tbl_DPBankRequest r
                               WHERE r.sTxnRefNo = trim(p_TxnRefNo) AND r.sStatusFlag = 'Y')
                 THEN '1' ELSE '0' END)::varchar,
           trim(p_TxnRefNo)::varchar;
$$;

-- Allocations the manager did not answer.
CREATE TABLE tbl_DPOMSError (
    nId        bigserial    PRIMARY KEY,
    sTxnRefNo  varchar(50)  NOT NULL,
    sError     varchar(200) NOT NULL,
    dEntryDate timestamp    NOT NULL DEFAULT now()
);

CREATE FUNCTION stp_InsertDPOMSError(p_TxnRefNo varchar)
RETURNS void
LANGUAGE sql
AS $$
    INSERT INTO tbl_DPOMSError (sTxnRefNo, sError) VALUES (trim(p_TxnRefNo), 'No Response received');
$$;

-- End of DPGateway.sql
