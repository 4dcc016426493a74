// Stands in for the AXIS bank switch: the TCP host that the AXISTCPService form (PG_AXIS_TCP_IP_ADDRESS :
// PG_AXIS_TCP_IP_PORT) sends balance inquiries, fund holds (blocks) and fund releases (unblocks) to.
// It reads each request exactly as AXISTCPService packs it (ASCII 4-digit length, 4-character MTI, 16-byte
// bitmap, ASCII fields), keeps its own account book in a text file and answers in the layout that
// AXISTCPService.ReceiveData parses. Listens on 127.0.0.1 only.
// Usage: StandIns axis [--port 19002] --accounts <file> [--inquiry-code 390000] [--hold-code 970000] [--release-code 980000]
// The accounts file has one "account,ledger,available" line per account, in rupees ("15000.00");
// lines starting with '#' are comments. Held amount = ledger - available. The file is the book: it is
// read before and written back after every change.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns;

/// <summary>
/// The AXIS bank switch stand-in (mode "axis").
/// </summary>
public static class AxisSwitch
{
    #region Protocol constants
    /// <summary>Field 3 of every balance-inquiry reply; AXISTCPService.ReceiveData looks for it at the start.</summary>
    private const string INQUIRY_REPLY_CODE = "390000";
    /// <summary>Field 3 of every hold/release reply; AXISTCPService.ReceiveData looks for it at the start.</summary>
    private const string BLOCK_REPLY_CODE = "970000";
    private const string RESP_OK = "000";
    /// <summary>ISO 8583:1993 action code "invalid amount".</summary>
    private const string RESP_INVALID_AMOUNT = "110";
    /// <summary>ISO 8583:1993 action code "no such account".</summary>
    private const string RESP_UNKNOWN_ACCOUNT = "114";
    /// <summary>ISO 8583:1993 action code "not sufficient funds" (also: release of more than is held).</summary>
    private const string RESP_INSUFFICIENT = "116";

    /// <summary>
    /// Field formats, as AXISTCPService writes them: a positive value is a fixed length, -2 is an
    /// LLVAR field (2-digit length) and -3 an LLLVAR field (3-digit length). Fields 15, 39 and 54
    /// appear in replies only.
    /// </summary>
    private static readonly Dictionary<int, int> dFieldFormats = new Dictionary<int, int>
    {
        { 3, 6 },      // processing code = PG_AXIS_*_REQUEST_ID
        { 4, 16 },     // amount in paise, zero-padded (hold / release)
        { 11, 12 },    // transaction reference
        { 12, 14 },    // yyyyMMddHHmmss
        { 15, 8 },     // settlement date yyyyMMdd (reply)
        { 17, 8 },     // yyyyMMdd
        { 24, 3 },     // PG_AXIS_FUNCTION_CODE
        { 32, -2 },    // PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE
        { 34, -2 },    // PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER
        { 39, 3 },     // response code (reply)
        { 41, 16 },    // PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID
        { 42, 15 },    // PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION
        { 49, 3 },     // "INR"
        { 54, -3 },    // "+ledger+available+held" in paise (reply)
        { 102, -2 },   // acquirer + 8 spaces + first 3 + 5 spaces + account
        { 123, -3 },   // PG_AXIS_DC_CONTROLLER_ID
        { 125, -3 },   // message type, block id, action, remarks, expiry
    };
    #endregion

    #region Settings
    private static string strInquiryCode = "390000";
    private static string strHoldCode = "970000";
    private static string strReleaseCode = "980000";
    private static string strAccountsFile = "";
    /// <summary>Guards the accounts file: one read-change-write at a time across connections.</summary>
    private static readonly object objBookLock = new object();
    #endregion

    /// <summary>
    /// Reads the options, checks the accounts file and serves connections until the process ends.
    /// </summary>
    public static int Run(string[] args)
    {
        int iPort = 19002;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": iPort = Convert.ToInt32(args[i + 1]); break;
                case "--accounts": strAccountsFile = args[i + 1]; break;
                case "--inquiry-code": strInquiryCode = args[i + 1]; break;
                case "--hold-code": strHoldCode = args[i + 1]; break;
                case "--release-code": strReleaseCode = args[i + 1]; break;
                default:
                    Console.Error.WriteLine("axis: unknown option " + args[i]);
                    return 2;
            }
        }
        if (args.Length % 2 != 0 || strAccountsFile == "" || !File.Exists(strAccountsFile))
        {
            Console.Error.WriteLine("usage: StandIns axis [--port 19002] --accounts <existing file> [--inquiry-code 390000] [--hold-code 970000] [--release-code 980000]");
            return 2;
        }
        if (strHoldCode == strReleaseCode || strInquiryCode == strHoldCode || strInquiryCode == strReleaseCode)
        {
            Console.Error.WriteLine("axis: --inquiry-code, --hold-code and --release-code must differ");
            return 2;
        }

        try
        {
            lock (objBookLock)
            {
                Dictionary<string, long[]> dBook = LoadBook();
                Log("-", "accounts file " + strAccountsFile + ": " + dBook.Count + " account(s)");
            }
            TcpListener tlListener = new TcpListener(IPAddress.Loopback, iPort);
            tlListener.Start();
            Log("-", "AXIS switch stand-in listening on 127.0.0.1:" + iPort + " (inquiry " + strInquiryCode + ", hold " + strHoldCode + ", release " + strReleaseCode + ")");
            while (true)
            {
                TcpClient tcClient = tlListener.AcceptTcpClient();
                Thread thClient = new Thread(() => Serve(tcClient));
                thClient.IsBackground = true;
                thClient.Start();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("axis: " + ex);
            return 1;
        }
    }

    #region Connection
    /// <summary>
    /// Reads frames from one connection until it closes and answers each one.
    /// </summary>
    private static void Serve(TcpClient tcClient)
    {
        string strPeer = Convert.ToString(tcClient.Client.RemoteEndPoint);
        Log(strPeer, "connected");
        try
        {
            using (tcClient)
            {
                NetworkStream nsStream = tcClient.GetStream();
                while (true)
                {
                    byte[] baLength = ReadBytes(nsStream, 4);
                    if (baLength == null)
                        break;
                    string strLength = Encoding.ASCII.GetString(baLength);
                    int iLength;
                    if (!int.TryParse(strLength, NumberStyles.None, CultureInfo.InvariantCulture, out iLength) || iLength < 20)
                    {
                        Log(strPeer, "bad length prefix \"" + Printable(baLength) + "\", closing the connection");
                        break;
                    }
                    byte[] baFrame = ReadBytes(nsStream, iLength);
                    if (baFrame == null)
                        break;

                    byte[] baReply = Answer(strPeer, baLength, baFrame);
                    if (baReply != null)
                    {
                        nsStream.Write(baReply, 0, baReply.Length);
                        Log(strPeer, "reply frame: " + Printable(baReply));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log(strPeer, "connection error: " + ex.Message);
        }
        Log(strPeer, "disconnected");
    }

    /// <summary>
    /// Reads exactly iCount bytes, or returns null when the peer closes first.
    /// </summary>
    private static byte[] ReadBytes(NetworkStream nsStream, int iCount)
    {
        byte[] baData = new byte[iCount];
        return nsStream.ReadAtLeast(baData, iCount, false) == iCount ? baData : null;
    }
    #endregion

    #region Request handling
    /// <summary>
    /// Parses one frame (MTI, bitmap, fields), applies it to the account book and builds the reply.
    /// Returns null when the frame cannot be answered.
    /// </summary>
    private static byte[] Answer(string strPeer, byte[] baLength, byte[] baFrame)
    {
        Log(strPeer, "request frame: " + Printable(baLength) + Printable(baFrame));
        string strMti = Encoding.ASCII.GetString(baFrame, 0, 4);
        Dictionary<int, string> dRequest;
        string strError = ParseFields(baFrame, 4, out dRequest);
        if (strError != "")
        {
            Log(strPeer, "request not answered: " + strError);
            return null;
        }

        string strCode = GetField(dRequest, 3);
        string strRef = GetField(dRequest, 11);
        string strAccountNo = AccountFromField102(GetField(dRequest, 102));
        string strAmount = GetField(dRequest, 4);
        bool bInquiry = strCode == strInquiryCode;
        bool bHold = strCode == strHoldCode;
        bool bRelease = strCode == strReleaseCode;
        Log(strPeer, "request MTI " + strMti + " code " + strCode + (bInquiry ? " (balance inquiry)" : bHold ? " (fund hold)" : bRelease ? " (fund release)" : " (unknown)")
            + " ref " + strRef + " account " + strAccountNo + (dRequest.ContainsKey(4) ? " amount " + strAmount : "")
            + " field 125 \"" + GetField(dRequest, 125).TrimEnd() + "\"");
        if (!bInquiry && !bHold && !bRelease)
        {
            Log(strPeer, "request not answered: processing code " + strCode + " is none of " + strInquiryCode + "/" + strHoldCode + "/" + strReleaseCode);
            return null;
        }

        string strRespCode;
        long lLedger = 0, lAvailable = 0;
        bool bHeartBeat = bInquiry && strAccountNo != "" && strAccountNo.Trim('0') == "";
        if (bHeartBeat)
        {
            // AXISTCPService's heartbeat: an inquiry on account 000000000000000 with an "HB" ref.
            strRespCode = RESP_OK;
            Log(strPeer, "heartbeat inquiry " + strRef + " answered");
        }
        else
        {
            lock (objBookLock)
            {
                Dictionary<string, long[]> dBook = LoadBook();
                long[] laAccount;
                if (!dBook.TryGetValue(strAccountNo, out laAccount))
                {
                    strRespCode = RESP_UNKNOWN_ACCOUNT;
                }
                else if (bInquiry)
                {
                    strRespCode = RESP_OK;
                }
                else
                {
                    long lPaise;
                    if (!long.TryParse(strAmount, NumberStyles.None, CultureInfo.InvariantCulture, out lPaise) || lPaise <= 0)
                        strRespCode = RESP_INVALID_AMOUNT;
                    else if (bHold && laAccount[1] < lPaise)
                        strRespCode = RESP_INSUFFICIENT;
                    else if (bRelease && laAccount[0] - laAccount[1] < lPaise)
                        strRespCode = RESP_INSUFFICIENT;
                    else
                    {
                        // A hold moves the amount from available to held, a release moves it back;
                        // the ledger balance does not change.
                        laAccount[1] += bHold ? -lPaise : lPaise;
                        SaveBook(dBook);
                        strRespCode = RESP_OK;
                    }
                }
                if (laAccount != null)
                {
                    lLedger = laAccount[0];
                    lAvailable = laAccount[1];
                    Log(strPeer, "account " + strAccountNo + ": ledger " + Rupees(lLedger) + " available " + Rupees(lAvailable) + " held " + Rupees(lLedger - lAvailable));
                }
            }
        }

        // The reply echoes the request's fields (field 3 replaced by the reply code AXISTCPService
        // looks for) and adds the settlement date (15), the response code (39) and the balances (54).
        // With the field widths AXISTCPService sends, the reference lands at 6 (22 with field 4),
        // the response code at 56 (72) and the balances at 93 (109) after the bitmap.
        SortedDictionary<int, string> dReply = new SortedDictionary<int, string>();
        dReply[3] = bInquiry ? INQUIRY_REPLY_CODE : BLOCK_REPLY_CODE;
        if (!bInquiry)
            dReply[4] = strAmount;
        dReply[11] = strRef;
        dReply[12] = GetField(dRequest, 12);
        dReply[15] = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        dReply[17] = GetField(dRequest, 17);
        dReply[24] = GetField(dRequest, 24);
        dReply[32] = GetField(dRequest, 32);
        dReply[39] = strRespCode;
        dReply[41] = GetField(dRequest, 41);
        dReply[42] = GetField(dRequest, 42);
        dReply[49] = GetField(dRequest, 49);
        dReply[54] = SignedPaise(lLedger) + SignedPaise(lAvailable) + SignedPaise(lLedger - lAvailable);
        dReply[102] = GetField(dRequest, 102);
        dReply[123] = GetField(dRequest, 123);
        dReply[125] = GetField(dRequest, 125);

        Log(strPeer, "reply code " + dReply[3] + " ref " + strRef + " response " + strRespCode + " ledger " + Rupees(lLedger) + " available " + Rupees(lAvailable));
        return PackFrame(ReplyMti(strMti), dReply);
    }

    /// <summary>
    /// The account is the last word of field 102 (acquirer + 8 spaces + first 3 + 5 spaces + account).
    /// </summary>
    private static string AccountFromField102(string strField102)
    {
        string[] strWords = strField102.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return strWords.Length == 0 ? "" : strWords[strWords.Length - 1];
    }

    /// <summary>
    /// Reply MTI: the request's with the function digit raised by one ("1200" gives "1210").
    /// </summary>
    private static string ReplyMti(string strMti)
    {
        char[] chMti = strMti.ToCharArray();
        if (chMti.Length == 4 && chMti[2] >= '0' && chMti[2] <= '8')
            chMti[2] = (char)(chMti[2] + 1);
        return new string(chMti);
    }
    #endregion

    #region Packing and parsing
    /// <summary>
    /// Reads the bitmap at iOffset (8 bytes, 16 when bit 1 is set) and the fields it names.
    /// Returns "" on success, or what went wrong.
    /// </summary>
    private static string ParseFields(byte[] baFrame, int iOffset, out Dictionary<int, string> dFields)
    {
        dFields = new Dictionary<int, string>();
        if (baFrame.Length < iOffset + 8)
            return "frame shorter than its bitmap";
        int iBitmapBytes = (baFrame[iOffset] & 0x80) != 0 ? 16 : 8;
        if (baFrame.Length < iOffset + iBitmapBytes)
            return "frame shorter than its bitmap";
        int iPos = iOffset + iBitmapBytes;
        for (int iField = 2; iField <= iBitmapBytes * 8; iField++)
        {
            if ((baFrame[iOffset + (iField - 1) / 8] & (0x80 >> ((iField - 1) % 8))) == 0)
                continue;
            int iFormat;
            if (!dFieldFormats.TryGetValue(iField, out iFormat))
                return "field " + iField + " is not one AXISTCPService sends";
            int iLength = iFormat;
            if (iFormat < 0)
            {
                int iDigits = -iFormat;
                if (iPos + iDigits > baFrame.Length || !int.TryParse(Encoding.ASCII.GetString(baFrame, iPos, iDigits), NumberStyles.None, CultureInfo.InvariantCulture, out iLength))
                    return "bad length of field " + iField;
                iPos += iDigits;
            }
            if (iPos + iLength > baFrame.Length)
                return "field " + iField + " runs past the end of the frame";
            dFields[iField] = Encoding.ASCII.GetString(baFrame, iPos, iLength);
            iPos += iLength;
        }
        if (iPos != baFrame.Length)
            Console.WriteLine(Stamp() + " axis: warning: " + (baFrame.Length - iPos) + " byte(s) after the last field (a field longer than its stated length?)");
        return "";
    }

    /// <summary>
    /// Packs ASCII length (4 digits, counting everything after it), MTI, 16-byte bitmap computed
    /// from the fields present, and the fields; fixed fields are padded or cut to their length.
    /// </summary>
    private static byte[] PackFrame(string strMti, SortedDictionary<int, string> dFields)
    {
        byte[] baBitmap = new byte[16];
        baBitmap[0] = 0x80; // secondary bitmap present
        StringBuilder sbBody = new StringBuilder();
        foreach (KeyValuePair<int, string> kvField in dFields)
        {
            baBitmap[(kvField.Key - 1) / 8] |= (byte)(0x80 >> ((kvField.Key - 1) % 8));
            int iFormat = dFieldFormats[kvField.Key];
            if (iFormat > 0)
                sbBody.Append(kvField.Value.PadRight(iFormat, ' ').Substring(0, iFormat));
            else
                sbBody.Append(kvField.Value.Length.ToString(CultureInfo.InvariantCulture).PadLeft(-iFormat, '0')).Append(kvField.Value);
        }
        byte[] baMti = Encoding.ASCII.GetBytes(strMti);
        byte[] baBody = Encoding.ASCII.GetBytes(sbBody.ToString());
        byte[] baLength = Encoding.ASCII.GetBytes((baMti.Length + baBitmap.Length + baBody.Length).ToString(CultureInfo.InvariantCulture).PadLeft(4, '0'));
        return [.. baLength, .. baMti, .. baBitmap, .. baBody];
    }

    private static string GetField(IDictionary<int, string> dFields, int iField)
    {
        string strValue;
        return dFields.TryGetValue(iField, out strValue) ? strValue : "";
    }
    #endregion

    #region Account book
    /// <summary>
    /// Reads the accounts file: account → { ledger, available } in paise.
    /// </summary>
    private static Dictionary<string, long[]> LoadBook()
    {
        Dictionary<string, long[]> dBook = new Dictionary<string, long[]>();
        foreach (string strLine in File.ReadAllLines(strAccountsFile))
        {
            string strText = strLine.Trim();
            if (strText == "" || strText.StartsWith("#"))
                continue;
            string[] strParts = strText.Split(',');
            if (strParts.Length < 3)
                throw new FormatException("accounts file line \"" + strLine + "\" is not account,ledger,available");
            dBook[strParts[0].Trim()] = new long[] { ToPaise(strParts[1]), ToPaise(strParts[2]) };
        }
        return dBook;
    }

    /// <summary>
    /// Writes the book back in rupees, through a temporary file so a reader never sees half of it.
    /// </summary>
    private static void SaveBook(Dictionary<string, long[]> dBook)
    {
        StringBuilder sbText = new StringBuilder();
        sbText.AppendLine("# account,ledger,available (rupees; held = ledger - available)");
        foreach (KeyValuePair<string, long[]> kvAccount in dBook)
            sbText.AppendLine(kvAccount.Key + "," + Rupees(kvAccount.Value[0]) + "," + Rupees(kvAccount.Value[1]));
        string strTemp = strAccountsFile + ".tmp";
        File.WriteAllText(strTemp, sbText.ToString());
        File.Move(strTemp, strAccountsFile, true);
    }

    private static long ToPaise(string strRupees)
    {
        return (long)Math.Round(decimal.Parse(strRupees.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture) * 100m);
    }

    private static string Rupees(long lPaise)
    {
        return (lPaise / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One amount of field 54: sign and 16 digits of paise, e.g. "+0000000000150000".
    /// </summary>
    private static string SignedPaise(long lPaise)
    {
        return (lPaise < 0 ? "-" : "+") + Math.Abs(lPaise).ToString("D16", CultureInfo.InvariantCulture);
    }
    #endregion

    #region Logging
    private static void Log(string strPeer, string strMessage)
    {
        Console.WriteLine(Stamp() + " axis [" + strPeer + "] " + strMessage);
    }

    private static string Stamp()
    {
        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ASCII text with every byte outside printable ASCII shown as {XX} (the bitmap, mostly).
    /// </summary>
    private static string Printable(byte[] baData)
    {
        StringBuilder sbText = new StringBuilder();
        foreach (byte b in baData)
        {
            if (b >= 0x20 && b < 0x7F)
                sbText.Append((char)b);
            else
                sbText.Append('{').Append(b.ToString("X2")).Append('}');
        }
        return sbText.ToString();
    }
    #endregion
}
