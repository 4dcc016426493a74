// Stand-in for the BOB (MELVAZO) bank switch that BOBTCPService talks to: ISO 8583 over TCP on
// 127.0.0.1, through the same Solab.Iso8583 library and the same format files
// (src/NetNetServiceExe/BOBFormatFiles). It keeps its own account book and answers each request from it.
// Usage: StandIns bob --port 19003 --accounts <file> --templates <folder>
//                     [--inquiry 310000] [--hold 170000] [--release 170000]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Solab.Iso8583;
using Solab.Iso8583.Parsing;

namespace StandIns;

/// <summary>
/// The BOB bank switch. Requests come with a 2-byte big-endian length header; replies go back
/// without one, because BOBTCPService parses what it reads from offset 0. A 1200 reply echoes the
/// request's fields (F2 then F3 give the "1111111111310000" / "1111111111170000" markers
/// BOBTCPService looks for) and adds F39 and, on "000", F48 "+ledger+available".
/// </summary>
public static class BobSwitch
{
    #region Fields
    // Every field a 1200 / 1804 request or its reply can carry, as the format files define them.
    private static readonly (int iField, IsoType t, int iLength)[] arrFields =
    {
        (2, IsoType.LLVAR, 0), (3, IsoType.NUMERIC, 6), (4, IsoType.NUMERIC, 16), (11, IsoType.ALPHA, 12),
        (12, IsoType.NUMERIC, 14), (17, IsoType.NUMERIC, 8), (24, IsoType.NUMERIC, 3), (32, IsoType.LLVAR, 0),
        (39, IsoType.NUMERIC, 3), (48, IsoType.LLLVAR, 0), (49, IsoType.ALPHA, 3), (102, IsoType.LLVAR, 0),
        (123, IsoType.LLLVAR, 0), (125, IsoType.LLLVAR, 0)
    };

    private static readonly object objBookLock = new object();
    // Account number -> { available, blocked }, in rupees.
    private static Dictionary<string, decimal[]> dicBook = new Dictionary<string, decimal[]>();
    private static string strBookPath;
    private static string strInquiryCode, strHoldCode, strReleaseCode;
    private static MessageFactory mfactBalInq, mfactFundHoldRelease, mfactHeartBeat;
    #endregion

    /// <summary>Loads the book and the format files, then serves clients until killed.</summary>
    public static int Run(string[] args)
    {
        Dictionary<string, string> dicOptions = new Dictionary<string, string>
        {
            ["--port"] = "19003", ["--inquiry"] = "310000", ["--hold"] = "170000", ["--release"] = "170000"
        };
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            dicOptions[args[i]] = args[i + 1];
        }
        if (!dicOptions.ContainsKey("--accounts") || !dicOptions.ContainsKey("--templates"))
        {
            Console.Error.WriteLine("usage: StandIns bob --port 19003 --accounts <file> --templates <folder> [--inquiry 310000] [--hold 170000] [--release 170000]");
            return 2;
        }
        strInquiryCode = dicOptions["--inquiry"];
        strHoldCode = dicOptions["--hold"];
        strReleaseCode = dicOptions["--release"];
        strBookPath = dicOptions["--accounts"];
        foreach (string strLine in File.ReadAllLines(strBookPath))
        {
            string[] arrParts = strLine.Split(',');
            if (strLine.Trim() != "" && !strLine.StartsWith("#"))
            {
                dicBook[arrParts[0].Trim()] = new decimal[] { decimal.Parse(arrParts[1], CultureInfo.InvariantCulture),
                    arrParts.Length > 2 ? decimal.Parse(arrParts[2], CultureInfo.InvariantCulture) : 0m };
            }
        }
        mfactBalInq = ConfigParser.CreateFromFile(Path.Combine(dicOptions["--templates"], "310000.xml"));
        mfactFundHoldRelease = ConfigParser.CreateFromFile(Path.Combine(dicOptions["--templates"], "170000.xml"));
        mfactHeartBeat = ConfigParser.CreateFromFile(Path.Combine(dicOptions["--templates"], "1804.xml"));

        TcpListener tlListener = new TcpListener(IPAddress.Loopback, Convert.ToInt32(dicOptions["--port"]));
        tlListener.Start();
        Console.WriteLine("bob: listening on 127.0.0.1:" + dicOptions["--port"] + " with " + dicBook.Count + " accounts");
        while (true)
        {
            TcpClient tcClient = tlListener.AcceptTcpClient();
            new Thread(() => Serve(tcClient)) { IsBackground = true }.Start();
        }
    }

    #region Serving
    private static void Serve(TcpClient tcClient)
    {
        try
        {
            using (tcClient)
            {
                NetworkStream nsClient = tcClient.GetStream();
                byte[] bHeader = new byte[2];
                while (nsClient.ReadAtLeast(bHeader, 2, false) == 2)
                {
                    byte[] bFrame = new byte[(bHeader[0] << 8) | bHeader[1]];
                    nsClient.ReadExactly(bFrame);
                    try
                    {
                        IsoMessage msgReply = Answer(bFrame);
                        msgReply.Write(nsClient, 0, false, "N");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("bob: request dropped: " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("bob: connection closed: " + ex.Message);
        }
    }

    /// <summary>Parses one request, logs it, computes the reply from the book and logs that too.</summary>
    private static IsoMessage Answer(byte[] bFrame)
    {
        string strType = System.Text.Encoding.ASCII.GetString(bFrame, 0, 4);
        // A 1200 that carries field 4 (the amount; bit 0x10 of the first bitmap byte) is a hold or
        // release; one without it is a balance inquiry.
        MessageFactory mfactRequest = strType == "1804" ? mfactHeartBeat : (bFrame[4] & 0x10) != 0 ? mfactFundHoldRelease : mfactBalInq;
        IsoMessage msgRequest = mfactRequest.ParseMessage(bFrame, 0);
        Console.WriteLine("bob: <- " + strType + Describe(msgRequest));

        bool bHeartBeat = strType == "1804";
        IsoMessage msgReply = mfactRequest.NewMessage(bHeartBeat ? 0x1814 : 0x1210);
        foreach ((int iField, IsoType t, int iLength) in arrFields)
        {
            if (msgRequest.HasField(iField))
            {
                msgReply.SetValue(iField, msgRequest.GetObjectValue(iField), t, iLength);
            }
        }
        if (bHeartBeat)
        {
            // 800: network management request accepted.
            msgReply.SetValue(39, "800", IsoType.NUMERIC, 3);
        }
        else
        {
            string strF48;
            string strCode = Book(msgRequest, out strF48);
            msgReply.SetValue(39, strCode, IsoType.NUMERIC, 3);
            if (strCode == "000")
            {
                msgReply.SetValue(48, strF48, IsoType.LLLVAR, 0);
            }
        }
        Console.WriteLine("bob: -> " + (bHeartBeat ? "1814" : "1210") + Describe(msgReply));
        return msgReply;
    }

    /// <summary>
    /// Applies a 1200 to the book. Returns the response code: 000 done, 114 unknown account,
    /// 115 unknown processing code, 110 bad amount, 116 not enough to hold (available) or to
    /// release (blocked). strF48 gets "+ledger+available" (ledger = blocked + available).
    /// </summary>
    private static string Book(IsoMessage msgRequest, out string strF48)
    {
        strF48 = "";
        string strProc = Convert.ToString(msgRequest.GetObjectValue(3));
        // F102 is acquirer + spaces + first four + spaces + account: the account is its last word.
        string strAccount = (Convert.ToString(msgRequest.GetObjectValue(102)) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        lock (objBookLock)
        {
            decimal[] arrBalance;
            if (!dicBook.TryGetValue(strAccount, out arrBalance))
            {
                return "114";
            }
            if (strProc != strInquiryCode)
            {
                if (strProc != strHoldCode && strProc != strReleaseCode)
                {
                    return "115";
                }
                // When hold and release share a code, F125's first letter tells them apart.
                bool bHold = strProc == strHoldCode && (strHoldCode != strReleaseCode || Convert.ToString(msgRequest.GetObjectValue(125) ?? "").StartsWith("P"));
                decimal decPaisa;
                if (!decimal.TryParse(Convert.ToString(msgRequest.GetObjectValue(4)), NumberStyles.Number, CultureInfo.InvariantCulture, out decPaisa) || decPaisa <= 0)
                {
                    return "110";
                }
                decimal decAmount = decPaisa / 100m;
                int iFrom = bHold ? 0 : 1;
                if (arrBalance[iFrom] < decAmount)
                {
                    return "116";
                }
                arrBalance[iFrom] -= decAmount;
                arrBalance[1 - iFrom] += decAmount;
                File.WriteAllLines(strBookPath, new[] { "# account,available,blocked (rupees), written by StandIns bob" }
                    .Concat(dicBook.Select(kv => kv.Key + "," + kv.Value[0].ToString("0.00", CultureInfo.InvariantCulture) + "," + kv.Value[1].ToString("0.00", CultureInfo.InvariantCulture))));
            }
            strF48 = "+" + (arrBalance[0] + arrBalance[1]).ToString("0.00", CultureInfo.InvariantCulture) + "+" + arrBalance[0].ToString("0.00", CultureInfo.InvariantCulture);
            return "000";
        }
    }

    private static string Describe(IsoMessage msgIso)
    {
        return string.Concat(arrFields.Where(f => msgIso.HasField(f.iField)).Select(f => " F" + f.iField + "=[" + msgIso.GetObjectValue(f.iField) + "]"));
    }
    #endregion
}
