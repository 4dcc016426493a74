// Stand-in for CDSL's margin pledge API: the pledge status inquiry (POST /cdsl/..., the
// sReconciliationURL of WebAdmin's CDSL pledge settings row) that clsDPPledgeProcessor sends.
// Options of `StandIns http`:
//   --cdsl-key <text>      the shared AES key (the broker stores it encoded as PLEDGE_CDSL_ENCDECR_KEY)
//   --cdsl-pledges <file>  CDSL's own book of pledges (JSON, see stubs/StandIns/data/cdsl-pledges.json),
//                          read afresh for every inquiry
// The request carries the headers dpid, reqid and version and the body
// {"encrypttransdtl": AES(JSON {"reqtype":"MP","reqtime":"ddMMyyyyHHmmss"})}. A pledge of the book
// with that reqid and dpid is answered with AES(JSON {"pledgeresdtls": {…}}), built from the book's
// status and ISIN lines; an unknown one with the plain text "No Record Found". AES as the broker's
// FT.GenericBL does it: AES-256-CBC, PKCS7, key = SHA-256 of the UTF-8 key text, Base64(IV + cipher).
// Each inquiry is recorded as one line in <records>/cdsl-requests.txt.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public static partial class HttpStandIn
{
    private static int iCdslResponseNo;

    static partial void HandleCdsl(HttpListenerContext oContext, ref bool bHandled)
    {
        if (oContext.Request.HttpMethod != "POST") return;
        bHandled = true;
        string strDpId = oContext.Request.Headers["dpid"] ?? "";
        string strReqId = oContext.Request.Headers["reqid"] ?? "";
        string strVersion = oContext.Request.Headers["version"] ?? "";
        string strKey = Option("cdsl-key", "");
        string strBody = Body(oContext);
        string strHead = $"dpid={strDpId} reqid={strReqId} version={strVersion}";

        if (strDpId == "" || strReqId == "" || strVersion == "")
        {
            CdslRefuse(oContext, strHead, "Mandatory header dpid, reqid or version missing");
            return;
        }
        string strPlain;
        try
        {
            string strEncrypted = JsonNode.Parse(strBody)?["encrypttransdtl"]?.GetValue<string>() ?? "";
            strPlain = CdslDecrypt(strEncrypted, strKey);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            CdslRefuse(oContext, strHead, "Invalid encrypttransdtl");
            return;
        }
        JsonNode oTrans;
        try { oTrans = JsonNode.Parse(strPlain); }
        catch (JsonException) { oTrans = null; }
        string strReqType = oTrans?["reqtype"]?.ToString() ?? "";
        string strReqTime = oTrans?["reqtime"]?.ToString() ?? "";
        strHead += $" reqtype={strReqType} reqtime={strReqTime}";
        if (strReqType != "MP")
        {
            CdslRefuse(oContext, strHead, "Invalid reqtype");
            return;
        }

        JsonObject oPledge = CdslFindPledge(strReqId, strDpId);
        if (oPledge == null)
        {
            Record("cdsl-requests.txt", strHead + " -> No Record Found");
            Reply(oContext, 200, "text/plain", "No Record Found");
            return;
        }

        string strResId = $"{DateTime.Now:yyyyMMdd}{Interlocked.Increment(ref iCdslResponseNo):D6}";
        var aIsinLines = new JsonArray();
        int iLine = 0;
        foreach (JsonNode oIsin in oPledge["isins"]?.AsArray() ?? new JsonArray())
        {
            iLine++;
            aIsinLines.Add(new JsonObject
            {
                ["isinreqid"] = $"{strReqId}-{iLine}",
                ["isinresid"] = $"{strResId}-{iLine}",
                ["isin"] = CdslText(oIsin, "isin"),
                ["quantity"] = CdslText(oIsin, "quantity"),
                ["status"] = CdslText(oIsin, "status"),
                ["errorcode"] = CdslText(oIsin, "errorcode"),
                ["errormsg"] = CdslText(oIsin, "errormsg"),
            });
        }
        var oAnswer = new JsonObject
        {
            ["pledgeresdtls"] = new JsonObject
            {
                ["reqid"] = strReqId,
                ["pledgeidentifier"] = CdslText(oPledge, "pledgeidentifier"),
                ["resid"] = strResId,
                ["restime"] = DateTime.Now.ToString("ddMMyyyyHHmmss"),
                ["resstatus"] = CdslText(oPledge, "resstatus"),
                ["reserror"] = CdslText(oPledge, "reserror"),
                ["reserrmsg"] = CdslText(oPledge, "reserrmsg"),
                ["remarks"] = CdslText(oPledge, "remarks"),
                ["uccid"] = CdslText(oPledge, "uccid"),
                ["isinresdtls"] = aIsinLines,
            }
        };
        string strAnswer = oAnswer.ToJsonString();
        Record("cdsl-requests.txt", $"{strHead} -> resstatus={CdslText(oPledge, "resstatus")} isins={aIsinLines.Count} {strAnswer}");
        Reply(oContext, 200, "text/plain", CdslEncrypt(strAnswer, strKey));
    }

    /// <summary>A string field of a JSON object, "" when absent.</summary>
    private static string CdslText(JsonNode oNode, string strName) => oNode?[strName]?.ToString() ?? "";

    /// <summary>Answers a request CDSL would refuse: HTTP 400 with the reason, recorded.</summary>
    private static void CdslRefuse(HttpListenerContext oContext, string strHead, string strReason)
    {
        Record("cdsl-requests.txt", $"{strHead} -> 400 {strReason}");
        Reply(oContext, 400, "text/plain", strReason);
    }

    /// <summary>The book's pledge with this reqid and DP id, or null.</summary>
    private static JsonObject CdslFindPledge(string strReqId, string strDpId)
    {
        string strFile = Option("cdsl-pledges", "");
        if (strFile == "" || !File.Exists(strFile)) return null;
        JsonNode oBook = JsonNode.Parse(File.ReadAllText(strFile));
        foreach (JsonNode oPledge in oBook?["pledges"]?.AsArray() ?? new JsonArray())
        {
            if (CdslText(oPledge, "reqid") == strReqId && CdslText(oPledge, "dpid") == strDpId) return oPledge.AsObject();
        }
        return null;
    }

    private static string CdslEncrypt(string strPlain, string strKey)
    {
        using Aes oAes = Aes.Create();
        oAes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(strKey));
        oAes.GenerateIV();
        byte[] abCipher = oAes.EncryptCbc(Encoding.UTF8.GetBytes(strPlain), oAes.IV, PaddingMode.PKCS7);
        return Convert.ToBase64String(oAes.IV.Concat(abCipher).ToArray());
    }

    private static string CdslDecrypt(string strCipher, string strKey)
    {
        byte[] abIn = Convert.FromBase64String(strCipher);
        if (abIn.Length < 32 || abIn.Length % 16 != 0) throw new FormatException("not AES cipher text");
        using Aes oAes = Aes.Create();
        oAes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(strKey));
        return Encoding.UTF8.GetString(oAes.DecryptCbc(abIn.AsSpan(16), abIn.AsSpan(0, 16), PaddingMode.PKCS7));
    }
}
