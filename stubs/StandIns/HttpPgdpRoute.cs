// Stand-in for the PGDP node service, the broker's web service that puts a user's depository stock on
// hold (route of StandIns http, under /pgdp/). clsDPAutoHoldProcessor asks it:
//   GET  /pgdp/health      -> 200 while the service is up (GenericMethods.IsPGDPServiceUpAndRunning)
//   POST /pgdp/dpAutoHold  {UserId, GroupId, ProductCode, RequestTraceId, TenantId}
//                          -> {"isSuccess":true|false,"message":"..."}
// A request is refused (isSuccess false, with the reason) when a field is missing or empty, or when the
// user is not one of its users. Its users: the file given with --pgdp-users <file>, one UserId per line
// ('#' starts a comment), read afresh on every request. Each request, health checks included, is recorded
// as a line in pgdp-requests.txt under --records, with the answer.
using System.Net;
using System.Text.Json;

namespace StandIns;

public static partial class HttpStandIn
{
    #region PGDP node service
    /// <summary>The fields of a dpAutoHold request, in the order the node service checks them.</summary>
    private static readonly string[] saPgdpFields = { "UserId", "GroupId", "ProductCode", "RequestTraceId", "TenantId" };

    static partial void HandlePgdp(HttpListenerContext oContext, ref bool bHandled)
    {
        string strPath = oContext.Request.Url.AbsolutePath.TrimEnd('/');
        string strMethod = oContext.Request.HttpMethod;
        if (strMethod == "GET" && strPath.Equals("/pgdp/health", StringComparison.OrdinalIgnoreCase))
        {
            bHandled = true;
            Record("pgdp-requests.txt", "health -> 200 up");
            Reply(oContext, 200, "application/json", "{\"status\":\"up\"}");
        }
        else if (strMethod == "POST" && strPath.Equals("/pgdp/dpAutoHold", StringComparison.OrdinalIgnoreCase))
        {
            bHandled = true;
            PgdpAutoHold(oContext);
        }
    }

    /// <summary>Checks one hold request, records it and answers {isSuccess, message}.</summary>
    private static void PgdpAutoHold(HttpListenerContext oContext)
    {
        string strBody = Body(oContext);
        var dictFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool bIsJson = true;
        try
        {
            using JsonDocument oDoc = JsonDocument.Parse(strBody);
            if (oDoc.RootElement.ValueKind != JsonValueKind.Object) bIsJson = false;
            else
            {
                foreach (JsonProperty oProp in oDoc.RootElement.EnumerateObject())
                {
                    dictFields[oProp.Name] = oProp.Value.ValueKind switch
                    {
                        JsonValueKind.String => oProp.Value.GetString(),
                        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => oProp.Value.GetRawText(),
                        _ => ""
                    };
                }
            }
        }
        catch (JsonException)
        {
            bIsJson = false;
        }

        string strReason = null;
        if (!bIsJson)
        {
            strReason = "The request body is not a JSON object";
        }
        else
        {
            foreach (string strField in saPgdpFields)
            {
                if (!dictFields.TryGetValue(strField, out string strValue) || string.IsNullOrWhiteSpace(strValue))
                {
                    strReason = strField + " is empty";
                    break;
                }
            }
        }
        string strUserId = dictFields.GetValueOrDefault("UserId", "").Trim();
        if (strReason == null && !PgdpUsers().Contains(strUserId))
        {
            strReason = "UserId " + strUserId + " is not a user of the PGDP node service";
        }

        bool bSuccess = strReason == null;
        string strMessage = bSuccess
            ? "Auto hold requested for UserId " + strUserId + ", GroupId " + dictFields["GroupId"].Trim() + ", ProductCode " + dictFields["ProductCode"].Trim()
            : strReason;
        string strRequest = bIsJson
            ? string.Join(" ", saPgdpFields.Select(f => f + "=" + dictFields.GetValueOrDefault(f, "")))
            : "body=" + strBody.Replace("\r", " ").Replace("\n", " ");
        Record("pgdp-requests.txt", $"dpAutoHold {strRequest} -> isSuccess={(bSuccess ? "true" : "false")} message={strMessage}");
        string strReply = JsonSerializer.Serialize(new Dictionary<string, object> { ["isSuccess"] = bSuccess, ["message"] = strMessage });
        Reply(oContext, bIsJson ? 200 : 400, "application/json", strReply);
    }

    /// <summary>The node service's users: the --pgdp-users file, one UserId per line (none without the option).</summary>
    private static HashSet<string> PgdpUsers()
    {
        var setUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string strFile = Option("pgdp-users", "");
        if (strFile != "" && File.Exists(strFile))
        {
            foreach (string strLine in File.ReadAllLines(strFile))
            {
                string strUser = strLine.Trim();
                if (strUser != "" && !strUser.StartsWith('#')) setUsers.Add(strUser);
            }
        }
        return setUsers;
    }
    #endregion
}
