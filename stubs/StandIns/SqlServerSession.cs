// SQL Server stand-in (mode "sqlserver"): one client connection: pre-login, login, and the dispatch of
// SQL batches, RPCs, transaction-manager requests, bulk loads and attentions to PostgreSQL.
using System.Net.Sockets;
using Npgsql;

namespace StandIns;

/// <summary>One TDS client connection and its PostgreSQL connection.</summary>
internal sealed partial class SqlServerSession
{
    private const byte PKT_BATCH = 0x01, PKT_RPC = 0x03, PKT_ATTENTION = 0x06, PKT_BULK = 0x07, PKT_TM = 0x0E,
        PKT_LOGIN7 = 0x10, PKT_PRELOGIN = 0x12, PKT_REPLY = 0x04;

    private readonly TcpClient m_oClient;
    private readonly string m_strPgBase;
    private readonly int m_iSession;
    private TdsPackets m_oPackets;
    private NpgsqlConnection m_oPg;
    private string m_strPgConn;
    private long m_lTransaction;   // descriptor of the open transaction, 0 = none
    private long m_lLastTransaction;

    public SqlServerSession(TcpClient oClient, string strPgBase, int iSession)
    {
        m_oClient = oClient;
        m_strPgBase = strPgBase;
        m_iSession = iSession;
    }

    #region Connection loop

    /// <summary>Serves the connection until the client closes it.</summary>
    public void Run()
    {
        try
        {
            m_oPackets = new TdsPackets(m_oClient.GetStream());
            while (m_oPackets.Read(out byte bType, out byte bStatus, out byte[] abData))
            {
                // A reset only undoes an open transaction. SQL Server would also clear the
                // session's temporary tables and SET options, but here these stay on the
                // PostgreSQL connection.
                if ((bStatus & 0x08) != 0 && m_lTransaction != 0) ResetTransaction();   // reset connection (0x10 keeps the transaction)
                var oWriter = new TdsWriter();
                switch (bType)
                {
                    case PKT_PRELOGIN: PreLogin(oWriter); break;
                    case PKT_LOGIN7:
                        if (!Login(abData, oWriter)) { m_oPackets.Write(PKT_REPLY, oWriter); return; }
                        break;
                    // Attention is only acknowledged. Each request is answered before the next
                    // packet is read, so nothing is running that could be cancelled.
                    case PKT_ATTENTION: oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_ATTN, 0); break;
                    case PKT_BATCH: Guarded(oWriter, TdsWriter.DONE, () => Batch(abData, oWriter)); break;
                    case PKT_RPC: Guarded(oWriter, TdsWriter.DONEPROC, () => Rpc(abData, oWriter)); break;
                    case PKT_TM: Guarded(oWriter, TdsWriter.DONE, () => TransactionRequest(abData, oWriter)); break;
                    case PKT_BULK: Guarded(oWriter, TdsWriter.DONE, () => BulkLoad(abData, oWriter)); break;
                    default:
                        Log($"packet type 0x{bType:X2} not supported");
                        oWriter.Error($"TDS packet type 0x{bType:X2} is not supported by the stand-in");
                        oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_ERROR, 0);
                        break;
                }
                m_oPackets.Write(PKT_REPLY, oWriter);
                if (bType == PKT_LOGIN7) m_oPackets.iPacketSize = m_iPacketSize;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // client gone
        }
        catch (Exception ex)
        {
            Log("connection failed: " + ex);
        }
        finally
        {
            m_oPg?.Dispose();
            m_oClient.Close();
        }
    }

    /// <summary>Runs one request; on any failure the response becomes ERROR + DONE(error).</summary>
    private void Guarded(TdsWriter oWriter, byte bDoneToken, Action oRequest)
    {
        try
        {
            if (m_oPg == null) throw new InvalidOperationException("login first");
            if (m_oPg.State != System.Data.ConnectionState.Open)
            {
                m_oPg.Dispose();
                m_oPg = new NpgsqlConnection(m_strPgConn);
                m_oPg.Open();
                m_lTransaction = 0;
            }
            oRequest();
        }
        catch (Exception ex)
        {
            string strMessage = ex is PostgresException pex ? pex.MessageText : ex.Message;
            Log("error: " + strMessage);
            // Anything already written for this request is dropped, so the client sees only the
            // error and not rows produced before it, as SQL Server would send them.
            oWriter.Truncate(0);
            oWriter.Error(strMessage);
            oWriter.Done(bDoneToken, TdsWriter.DONE_ERROR, 0);
        }
    }

    private void Log(string strText) => SqlServerStandIn.Log(m_iSession, strText);

    #endregion

    #region Pre-login and login

    private int m_iPacketSize = 4096;

    /// <summary>PRELOGIN answer: version 11.0, encryption not supported (no TLS at all), no MARS.</summary>
    private static void PreLogin(TdsWriter oWriter)
    {
        // options: VERSION(6) ENCRYPTION(1) INSTOPT(1) MARS(1); 4 entries of 5 bytes + terminator = 21
        byte[][] aabOptions = { new byte[] { 0x0B, 0x00, 0x08, 0x34, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
        byte[] abTokens = { 0x00, 0x01, 0x02, 0x04 };
        int iOffset = abTokens.Length * 5 + 1;
        for (int i = 0; i < abTokens.Length; i++)
        {
            oWriter.Byte(abTokens[i]);
            oWriter.Byte(iOffset >> 8); oWriter.Byte(iOffset);
            oWriter.Byte(0); oWriter.Byte(aabOptions[i].Length);
            iOffset += aabOptions[i].Length;
        }
        oWriter.Byte(0xFF);
        foreach (byte[] ab in aabOptions) oWriter.Bytes(ab);
    }

    /// <summary>LOGIN7: opens the PostgreSQL database named by the login's Database (lower-cased).</summary>
    private bool Login(byte[] abData, TdsWriter oWriter)
    {
        // The user name and password are neither read nor checked, so any login is accepted,
        // unlike in SQL Server.
        var oReader = new TdsReader(abData, 8);
        m_iPacketSize = Math.Clamp(oReader.Int(), 512, 32767);
        oReader.iPos = 68;
        int iDbOffset = oReader.UShort(), iDbChars = oReader.UShort();
        oReader.iPos = iDbOffset;
        string strDatabase = oReader.Unicode(iDbChars);
        // An empty Database falls back to the postgres database rather than to the login's default
        // database.
        if (strDatabase.Length == 0) strDatabase = "postgres";
        Log($"login database {strDatabase}");
        try
        {
            m_strPgConn = new NpgsqlConnectionStringBuilder(m_strPgBase) { Database = strDatabase.ToLowerInvariant() }.ConnectionString;
            m_oPg = new NpgsqlConnection(m_strPgConn);
            m_oPg.Open();
        }
        catch (Exception ex)
        {
            Log("login failed: " + ex.Message);
            oWriter.Error($"Cannot open database \"{strDatabase}\" requested by the login. The login failed. ({ex.Message})", 4060);
            oWriter.Done(TdsWriter.DONE, TdsWriter.DONE_ERROR, 0);
            return false;
        }

        oWriter.EnvChange(1, strDatabase, "master");
        oWriter.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        oWriter.Byte(0xAD);                                    // LOGINACK
        int iMark = oWriter.StartLength();
        oWriter.Byte(1);
        oWriter.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });  // TDS 7.4
        oWriter.BVarchar("Microsoft SQL Server");
        oWriter.Bytes(new byte[] { 11, 0, 0x08, 0x34 });       // 11.0.2100
        oWriter.PatchLength(iMark);
        oWriter.EnvChange(4, m_iPacketSize.ToString(), "4096");
        oWriter.Done(TdsWriter.DONE, 0, 0);
        return true;
    }

    #endregion

    #region Requests

    /// <summary>SQL batch: bulk-copy metadata, insert bulk, an Exec, or any other SQL passed on as is.</summary>
    private void Batch(byte[] abData, TdsWriter oWriter)
    {
        var oReader = new TdsReader(abData);
        oReader.SkipAllHeaders();
        string strSql = oReader.Rest();
        Log("batch " + Brief(strSql));
        if (BulkMetadata(strSql, oWriter) || InsertBulk(strSql, oWriter)) return;
        if (ParseExec(strSql, null, out string strProc, out List<string> lstValues))
        {
            CallProcedure(strProc, lstValues, oWriter, true);
            oWriter.Done(TdsWriter.DONE, 0, 0);
        }
        else PassThrough(strSql, oWriter, TdsWriter.DONE);
    }

    /// <summary>RPC: sp_executesql (ProcID 10) holding an Exec, or a procedure by name with its values in order.</summary>
    private void Rpc(byte[] abData, TdsWriter oWriter)
    {
        var oReader = new TdsReader(abData);
        oReader.SkipAllHeaders();
        int iNameLength = oReader.UShort();
        string strProc = null;
        int iProcId = 0;
        if (iNameLength == 0xFFFF) iProcId = oReader.UShort();
        else strProc = oReader.Unicode(iNameLength);
        oReader.UShort();                                      // option flags

        var lstNames = new List<string>();
        var lstValues = new List<string>();
        var lstDefault = new List<bool>();
        while (oReader.More)
        {
            string strName = oReader.BVarchar();
            byte bStatus = oReader.Byte();
            TdsType oType = oReader.TypeInfo();
            lstNames.Add(strName);
            lstValues.Add(oReader.ValueText(oType));
            lstDefault.Add((bStatus & 0x02) != 0);
        }

        if (iProcId == 10)
        {
            string strStatement = lstValues.Count > 0 ? lstValues[0] : "";
            var dictParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Values from the third onwards are the statement's parameters. The first value is the
            // statement itself, and the second, its parameter declarations, is not used.
            for (int i = 2; i < lstValues.Count; i++) dictParams[lstNames[i]] = lstValues[i];
            Log($"sp_executesql {Brief(strStatement)} ({dictParams.Count} values)");
            if (ParseExec(strStatement, dictParams, out string strExecProc, out List<string> lstExecValues))
                CallProcedure(strExecProc, lstExecValues, oWriter, false);
            else PassThrough(strStatement, oWriter, TdsWriter.DONEPROC, dictParams);
            return;
        }
        // Of the procedure ids, only sp_executesql is handled; any other id, such as sp_prepare,
        // fails here.
        if (strProc == null) throw new NotSupportedException($"RPC procedure id {iProcId} is not supported by the stand-in");

        // values left to their default at the end are left out, so that the function's DEFAULTs apply
        int iCount = lstValues.Count;
        while (iCount > 0 && lstDefault[iCount - 1]) iCount--;
        Log($"rpc {strProc} ({iCount} values)");
        CallProcedure(strProc, lstValues.GetRange(0, iCount), oWriter, false);
    }

    /// <summary>Transaction manager request: begin, commit, rollback on the PostgreSQL connection.</summary>
    private void TransactionRequest(byte[] abData, TdsWriter oWriter)
    {
        var oReader = new TdsReader(abData);
        oReader.SkipAllHeaders();
        int iRequest = oReader.UShort();
        switch (iRequest)
        {
            case 5:                                            // TM_BEGIN_XACT
                Log("begin transaction");
                BeginTransaction(oWriter);
                break;
            case 7: case 8:                                    // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                oReader.BVarchar();
                bool bBeginAgain = oReader.More && (oReader.Byte() & 0x01) != 0;
                Log(iRequest == 7 ? "commit" : "rollback");
                Execute(iRequest == 7 ? "COMMIT" : "ROLLBACK");
                if (m_lTransaction != 0)
                    oWriter.EnvChange(iRequest == 7 ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(m_lTransaction));
                m_lTransaction = 0;
                if (bBeginAgain) BeginTransaction(oWriter);
                break;
            default:
                // Savepoints and distributed-transaction requests are not handled, unlike in SQL
                // Server.
                throw new NotSupportedException($"transaction manager request {iRequest} is not supported by the stand-in");
        }
        oWriter.Done(TdsWriter.DONE, 0, 0);
    }

    private void BeginTransaction(TdsWriter oWriter)
    {
        Execute("BEGIN");
        m_lTransaction = ++m_lLastTransaction;
        oWriter.EnvChange(8, BitConverter.GetBytes(m_lTransaction), Array.Empty<byte>());
    }

    /// <summary>A connection reset (pooled connection reused) ends any transaction left open.</summary>
    private void ResetTransaction()
    {
        try { Execute("ROLLBACK"); } catch (Exception ex) { Log("reset: " + ex.Message); }
        m_lTransaction = 0;
    }

    private static string Brief(string strSql)
    {
        string s = string.Join(" ", strSql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length > 160 ? s.Substring(0, 160) + "…" : s;
    }

    #endregion
}
