// Stand-in for the BOB depository bank's hold service (route of StandIns http, under /bobdp/), which
// AutoFundnStockHoldForGTD sends its GTD stock holds to (DPGateway stp_GetDPDetails("BOB").sDPHoldURL =
// http://127.0.0.1:18080/bobdp/hold):
//   GET|POST /bobdp/<any>?XMLDATA=<URL-encoded DPIF XML>  (or XMLDATA=… as a form body of a POST)
//     a HARQ (hold request): <DPIFTXN><TXNHDR>MSGVER, MSGTP=HARQ, RELID, SYSID, EXGCD, SENDTM, CREFNO,
//     …</TXNHDR><TXNDTL>SRNO, CLIKEY (DP id + client id), ISIN, IREQQTY, …</TXNDTL>…</DPIFTXN>
//     -> a HARP: the same header with MSGTP=HARP, the bank's own TXNREFNO and the CREFNO echoed, and per
//        TXNDTL: CLIKEY, ISIN, IREQQTY, IRESQTY (the quantity put on hold), RESPCD, RESPDESC.
//   GET|POST /bobdp/<any> without XMLDATA: the window's probe of the URL -> 200 while the depository is up.
// Its holdings: the file given with --bobdp-holdings <file>, one line per client key and ISIN:
// "clientkey,ISIN,free[,blocked]" (shares; '#' starts a comment), read afresh on every request. A hold
// takes the quantity from free to blocked and writes the file back: RESPCD 0000 with IRESQTY = IREQQTY;
// otherwise nothing changes and RESPCD is 0001 client key unknown, 0002 ISIN not held by the client,
// 0003 free quantity short of IREQQTY, or 0004 quantity not a positive number (IRESQTY 0).
// While the holdings file cannot be read the depository is down: every request, the probe included, is
// answered 503 "Unable to connect to the depository" (the window counts only an error naming "unable to
// connect" as a link down). A request that is not a HARQ in DPIF XML is answered 400.
// Each request, probes included, is recorded as a line in bobdp-requests.txt under --records, with the answer.
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace StandIns;

public static partial class HttpStandIn
{
    #region BOB depository
    /// <summary>Serialises the read-change-write of the holdings file.</summary>
    private static readonly object objHoldingsLock = new object();
    /// <summary>The depository's own transaction numbers (TXNREFNO of its replies).</summary>
    private static long lBobDpTxnNo;

    static partial void HandleBobDepository(HttpListenerContext oContext, ref bool bHandled)
    {
        bHandled = true;
        string strMethod = oContext.Request.HttpMethod;
        string strXml = oContext.Request.QueryString["XMLDATA"];
        if (strXml == null && strMethod == "POST")
        {
            strXml = HttpUtility.ParseQueryString(Body(oContext))["XMLDATA"];
        }
        string strHoldingsFile = Option("bobdp-holdings", "");
        if (strHoldingsFile == "" || !File.Exists(strHoldingsFile))
        {
            Record("bobdp-requests.txt", $"{strMethod} {(strXml == null ? "probe" : "HARQ")} -> 503 down (holdings file {strHoldingsFile} cannot be read)");
            ReplyStatus(oContext, 503, "Unable to connect to the depository", "Unable to connect to the depository: its holdings cannot be read");
            return;
        }
        if (strXml == null)
        {
            Record("bobdp-requests.txt", $"{strMethod} probe -> 200 up");
            Reply(oContext, 200, "text/plain", "BOB depository hold service is up");
            return;
        }

        XElement xeRequest;
        try
        {
            xeRequest = XElement.Parse(strXml);
        }
        catch (Exception ex)
        {
            Record("bobdp-requests.txt", $"{strMethod} XMLDATA not XML -> 400 ({ex.Message})");
            Reply(oContext, 400, "text/plain", "XMLDATA is not XML: " + ex.Message);
            return;
        }
        XElement xeHeader = xeRequest.Element("TXNHDR");
        if (xeRequest.Name != "DPIFTXN" || xeHeader == null || Text(xeHeader, "MSGTP") != "HARQ" || !xeRequest.Elements("TXNDTL").Any())
        {
            Record("bobdp-requests.txt", $"{strMethod} not a HARQ -> 400 {strXml}");
            Reply(oContext, 400, "text/plain", "Not a DPIF hold request (DPIFTXN with TXNHDR MSGTP HARQ and TXNDTL)");
            return;
        }

        string strBankRefNo = "DPH" + Interlocked.Increment(ref lBobDpTxnNo).ToString("D9");
        var xeReply = new XElement("DPIFTXN",
            new XElement("TXNHDR",
                new XElement("MSGVER", Text(xeHeader, "MSGVER")),
                new XElement("MSGTP", "HARP"),
                new XElement("RELID", Text(xeHeader, "RELID")),
                new XElement("SYSID", Text(xeHeader, "SYSID")),
                new XElement("EXGCD", Text(xeHeader, "EXGCD")),
                new XElement("SENDTM", DateTime.Now.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture)),
                new XElement("TXNREFNO", strBankRefNo),
                new XElement("CREFNO", Text(xeHeader, "CREFNO")),
                new XElement("RECCNT", xeRequest.Elements("TXNDTL").Count())));
        var lstRecords = new List<string>();
        lock (objHoldingsLock)
        {
            Dictionary<string, int[]> dictHoldings = ReadHoldings(strHoldingsFile);
            bool bChanged = false;
            foreach (XElement xeLine in xeRequest.Elements("TXNDTL"))
            {
                string strClientKey = Text(xeLine, "CLIKEY");
                string strIsin = Text(xeLine, "ISIN");
                string strQty = Text(xeLine, "IREQQTY");
                string strCode, strDesc;
                int iHeld = 0;
                if (!int.TryParse(strQty, NumberStyles.Integer, CultureInfo.InvariantCulture, out int iQty) || iQty <= 0)
                {
                    (strCode, strDesc) = ("0004", "Invalid hold quantity " + strQty);
                }
                else if (!dictHoldings.Keys.Any(k => k.StartsWith(strClientKey + ",", StringComparison.Ordinal)))
                {
                    (strCode, strDesc) = ("0001", "Client key " + strClientKey + " not found");
                }
                else if (!dictHoldings.TryGetValue(strClientKey + "," + strIsin, out int[] aiHolding))
                {
                    (strCode, strDesc) = ("0002", "ISIN " + strIsin + " not held by client " + strClientKey);
                }
                else if (aiHolding[0] < iQty)
                {
                    (strCode, strDesc) = ("0003", "Insufficient free balance: " + aiHolding[0] + " free, " + iQty + " requested");
                }
                else
                {
                    aiHolding[0] -= iQty;
                    aiHolding[1] += iQty;
                    iHeld = iQty;
                    bChanged = true;
                    (strCode, strDesc) = ("0000", "Hold created");
                }
                xeReply.Add(new XElement("TXNDTL",
                    new XElement("SRNO", Text(xeLine, "SRNO")),
                    new XElement("CLIKEY", strClientKey),
                    new XElement("ISIN", strIsin),
                    new XElement("IREQQTY", strQty),
                    new XElement("IRESQTY", iHeld),
                    new XElement("RESPCD", strCode),
                    new XElement("RESPDESC", strDesc)));
                lstRecords.Add($"CLIKEY={strClientKey} ISIN={strIsin} IREQQTY={strQty} -> RESPCD={strCode} IRESQTY={iHeld} RESPDESC={strDesc}");
            }
            if (bChanged)
            {
                File.WriteAllLines(strHoldingsFile, new[] { "# client key,ISIN,free,blocked (shares), written by StandIns http (bobdp)" }
                    .Concat(dictHoldings.Select(kv => kv.Key + "," + kv.Value[0] + "," + kv.Value[1])));
            }
        }
        Record("bobdp-requests.txt", $"{strMethod} HARQ CREFNO={Text(xeHeader, "CREFNO")} TXNREFNO={strBankRefNo} " + string.Join(" ; ", lstRecords));
        Reply(oContext, 200, "text/xml", xeReply.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>The text of a child element, trimmed ("" when absent).</summary>
    private static string Text(XElement xeParent, string strName) => ((string)xeParent.Element(strName) ?? "").Trim();

    /// <summary>The holdings file: "clientkey,ISIN" -> { free, blocked }, in file order.</summary>
    private static Dictionary<string, int[]> ReadHoldings(string strFile)
    {
        var dictHoldings = new Dictionary<string, int[]>(StringComparer.Ordinal);
        foreach (string strLine in File.ReadAllLines(strFile))
        {
            string strText = strLine.Trim();
            if (strText == "" || strText.StartsWith('#')) continue;
            string[] astrParts = strText.Split(',').Select(p => p.Trim()).ToArray();
            if (astrParts.Length < 3) continue;
            int.TryParse(astrParts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int iFree);
            int iBlocked = 0;
            if (astrParts.Length > 3) int.TryParse(astrParts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out iBlocked);
            dictHoldings[astrParts[0] + "," + astrParts[1]] = new[] { iFree, iBlocked };
        }
        return dictHoldings;
    }

    /// <summary>Writes an error reply with its own reason phrase and closes it.</summary>
    private static void ReplyStatus(HttpListenerContext oContext, int iStatus, string strReason, string strBody)
    {
        oContext.Response.StatusDescription = strReason;
        Reply(oContext, iStatus, "text/plain", strBody);
    }
    #endregion
}
