// Stands in for the SMTP server that the program mails its reports through (SMTP_SERVER_IPADDR :
// SMTP_SERVER_PORT, no TLS: SMTP_SSL_FLAG is "false"), e.g. AutoFundnStockHoldForGTD's failure CSVs.
// A mail sink on 127.0.0.1 speaking enough SMTP for System.Net.Mail.SmtpClient: EHLO/HELO, AUTH LOGIN and
// AUTH PLAIN (any credentials accepted), MAIL FROM, RCPT TO, DATA (dot-unstuffed), RSET, NOOP, QUIT.
// Each mail is saved as <folder>/mail-<n>.eml (n goes on after the highest number already there); each
// MIME part with a file name (base64, quoted-printable or plain) is decoded to <folder>/mail-<n>-<filename>.
// One line per mail (from, to, subject, attachment names) goes to stdout.
// Usage: StandIns smtp [--port 2525] --folder <dir>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIns;

/// <summary>
/// The SMTP mail sink (mode "smtp").
/// </summary>
public static class SmtpSink
{
    #region Fields
    /// <summary>Latin-1 maps every byte to one char and back, so the saved mail is byte for byte what came.</summary>
    private static readonly Encoding encWire = Encoding.Latin1;
    private static readonly object objMailLock = new object();
    private static string strFolder = "";
    private static int iLastMail;
    #endregion

    #region Run
    /// <summary>
    /// Parses the options and serves one session per connection until killed.
    /// </summary>
    public static int Run(string[] args)
    {
        int iPort = 2525;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": iPort = Convert.ToInt32(args[i + 1]); break;
                case "--folder": strFolder = args[i + 1]; break;
                default:
                    Console.Error.WriteLine("smtp: unknown option " + args[i]);
                    return 2;
            }
        }
        if (args.Length % 2 != 0 || strFolder == "")
        {
            Console.Error.WriteLine("usage: StandIns smtp [--port 2525] --folder <dir>");
            return 2;
        }

        try
        {
            Directory.CreateDirectory(strFolder);
            foreach (string strFile in Directory.GetFiles(strFolder, "mail-*.eml"))
            {
                Match mNumber = Regex.Match(Path.GetFileName(strFile), @"^mail-(\d+)\.eml$");
                if (mNumber.Success)
                {
                    iLastMail = Math.Max(iLastMail, int.Parse(mNumber.Groups[1].Value));
                }
            }
            TcpListener tlListener = new TcpListener(IPAddress.Loopback, iPort);
            tlListener.Start();
            Console.WriteLine("smtp: mail sink listening on 127.0.0.1:" + iPort + ", saving to " + Path.GetFullPath(strFolder));
            while (true)
            {
                TcpClient tcClient = tlListener.AcceptTcpClient();
                Thread thSession = new Thread(() => Serve(tcClient)) { IsBackground = true };
                thSession.Start();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("smtp: " + ex.Message);
            return 1;
        }
    }
    #endregion

    #region Session
    /// <summary>
    /// One SMTP session: greeting, then one command per line until QUIT or the peer closes.
    /// </summary>
    private static void Serve(TcpClient tcClient)
    {
        try
        {
            using (tcClient)
            using (NetworkStream nsStream = tcClient.GetStream())
            using (StreamReader srIn = new StreamReader(nsStream, encWire))
            using (StreamWriter swOut = new StreamWriter(nsStream, encWire) { NewLine = "\r\n", AutoFlush = true })
            {
                bool bHello = false;
                string strFrom = null;
                List<string> lstTo = new List<string>();
                swOut.WriteLine("220 127.0.0.1 StandIns SMTP sink ready");
                string strLine;
                while ((strLine = srIn.ReadLine()) != null)
                {
                    string strVerb = strLine.Split(' ')[0].ToUpperInvariant();
                    string strArg = strLine.Length > strVerb.Length ? strLine.Substring(strVerb.Length + 1).Trim() : "";
                    switch (strVerb)
                    {
                        case "EHLO":
                            bHello = true;
                            strFrom = null;
                            lstTo.Clear();
                            swOut.WriteLine("250-127.0.0.1 Hello " + strArg);
                            swOut.WriteLine("250-8BITMIME");
                            swOut.WriteLine("250 AUTH LOGIN PLAIN");
                            break;
                        case "HELO":
                            bHello = true;
                            strFrom = null;
                            lstTo.Clear();
                            swOut.WriteLine("250 127.0.0.1 Hello " + strArg);
                            break;
                        case "AUTH":
                            swOut.WriteLine(Authenticate(strArg, srIn, swOut));
                            break;
                        case "MAIL":
                            if (!bHello)
                            {
                                swOut.WriteLine("503 5.5.1 Say EHLO or HELO first");
                            }
                            else if (!strArg.ToUpperInvariant().StartsWith("FROM:"))
                            {
                                swOut.WriteLine("501 5.5.4 Syntax: MAIL FROM:<address>");
                            }
                            else
                            {
                                strFrom = Address(strArg.Substring(5));
                                lstTo.Clear();
                                swOut.WriteLine("250 2.1.0 Sender <" + strFrom + "> OK");
                            }
                            break;
                        case "RCPT":
                            if (strFrom == null)
                            {
                                swOut.WriteLine("503 5.5.1 Need MAIL FROM first");
                            }
                            else if (!strArg.ToUpperInvariant().StartsWith("TO:"))
                            {
                                swOut.WriteLine("501 5.5.4 Syntax: RCPT TO:<address>");
                            }
                            else
                            {
                                string strTo = Address(strArg.Substring(3));
                                lstTo.Add(strTo);
                                swOut.WriteLine("250 2.1.5 Recipient <" + strTo + "> OK");
                            }
                            break;
                        case "DATA":
                            if (strFrom == null || lstTo.Count == 0)
                            {
                                swOut.WriteLine("503 5.5.1 Need MAIL FROM and RCPT TO first");
                                break;
                            }
                            swOut.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            string strMail = ReadData(srIn);
                            if (strMail == null)
                            {
                                return;
                            }
                            string strName = SaveMail(strFrom, lstTo, strMail);
                            swOut.WriteLine("250 2.0.0 OK saved as " + strName);
                            strFrom = null;
                            lstTo.Clear();
                            break;
                        case "RSET":
                            strFrom = null;
                            lstTo.Clear();
                            swOut.WriteLine("250 2.0.0 OK");
                            break;
                        case "NOOP":
                            swOut.WriteLine("250 2.0.0 OK");
                            break;
                        case "QUIT":
                            swOut.WriteLine("221 2.0.0 Bye");
                            return;
                        default:
                            swOut.WriteLine("502 5.5.2 Command not implemented: " + strVerb);
                            break;
                    }
                }
            }
        }
        catch (IOException)
        {
            // The peer went away (e.g. a port probe); nothing to save.
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("smtp: session error: " + ex.Message);
        }
    }

    /// <summary>
    /// AUTH LOGIN or AUTH PLAIN, with or without the initial response; any user and password is
    /// accepted. Returns the final reply line.
    /// </summary>
    private static string Authenticate(string strArg, StreamReader srIn, StreamWriter swOut)
    {
        string[] arrArgs = strArg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string strMechanism = arrArgs.Length > 0 ? arrArgs[0].ToUpperInvariant() : "";
        string strInitial = arrArgs.Length > 1 ? arrArgs[1] : null;
        string strUser;
        if (strMechanism == "LOGIN")
        {
            if (strInitial == null)
            {
                swOut.WriteLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                strInitial = srIn.ReadLine();
            }
            strUser = FromBase64(strInitial);
            swOut.WriteLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
            if (srIn.ReadLine() == null || strUser == null)
            {
                return "501 5.5.2 Cannot decode the user name";
            }
        }
        else if (strMechanism == "PLAIN")
        {
            if (strInitial == null)
            {
                swOut.WriteLine("334 ");
                strInitial = srIn.ReadLine();
            }
            // authzid \0 authcid \0 password
            string strDecoded = FromBase64(strInitial);
            string[] arrPlain = strDecoded == null ? new string[0] : strDecoded.Split('\0');
            if (arrPlain.Length != 3)
            {
                return "501 5.5.2 Cannot decode the PLAIN response";
            }
            strUser = arrPlain[1];
        }
        else
        {
            return "504 5.5.4 Unrecognized authentication type " + strMechanism;
        }
        return "235 2.7.0 Authentication successful (" + (strUser == "" ? "no user name" : "user " + strUser) + ")";
    }

    /// <summary>The decoded text of a base64 line, or null when it is not base64.</summary>
    private static string FromBase64(string strLine)
    {
        try
        {
            return strLine == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(strLine.Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The address inside "&lt;…&gt;" (parameters after it dropped), or the bare argument.</summary>
    private static string Address(string strArg)
    {
        strArg = strArg.Trim();
        int iOpen = strArg.IndexOf('<'), iClose = strArg.IndexOf('>');
        if (iOpen >= 0 && iClose > iOpen)
        {
            return strArg.Substring(iOpen + 1, iClose - iOpen - 1);
        }
        return strArg.Split(' ')[0];
    }

    /// <summary>
    /// Reads the DATA lines up to the lone ".", undoing dot-stuffing. Returns the mail with CRLF line
    /// ends, or null when the peer closed first.
    /// </summary>
    private static string ReadData(StreamReader srIn)
    {
        StringBuilder sbMail = new StringBuilder();
        string strLine;
        while ((strLine = srIn.ReadLine()) != null)
        {
            if (strLine == ".")
            {
                return sbMail.ToString();
            }
            sbMail.Append(strLine.StartsWith('.') ? strLine.Substring(1) : strLine).Append("\r\n");
        }
        return null;
    }
    #endregion

    #region Saving
    /// <summary>
    /// Saves the mail and its attachments under the next number and logs the one-line summary.
    /// Returns the .eml file name.
    /// </summary>
    private static string SaveMail(string strFrom, List<string> lstTo, string strMail)
    {
        int iMail;
        lock (objMailLock)
        {
            iMail = ++iLastMail;
        }
        string strName = "mail-" + iMail + ".eml";
        File.WriteAllBytes(Path.Combine(strFolder, strName), encWire.GetBytes(strMail));

        SplitPart(strMail, out Dictionary<string, string> dictHeaders, out string strBody);
        List<string> lstAttachments = new List<string>();
        SaveAttachments(dictHeaders, strBody, iMail, lstAttachments);

        string strSubject = dictHeaders.TryGetValue("subject", out string strValue) ? DecodeWords(strValue) : "";
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + strName + ": from " + strFrom + " to " + string.Join(", ", lstTo)
            + ", subject \"" + strSubject + "\", attachments: " + (lstAttachments.Count == 0 ? "none" : string.Join(", ", lstAttachments)));
        return strName;
    }

    /// <summary>
    /// Walks one MIME entity: a multipart is split on its boundary and each part walked; a part with
    /// a file name is decoded and written as mail-&lt;n&gt;-&lt;filename&gt;.
    /// </summary>
    private static void SaveAttachments(Dictionary<string, string> dictHeaders, string strBody, int iMail, List<string> lstAttachments)
    {
        string strType = dictHeaders.TryGetValue("content-type", out string strCt) ? strCt : "text/plain";
        if (strType.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            string strBoundary = Parameter(strType, "boundary");
            if (strBoundary == null)
            {
                return;
            }
            foreach (string strPart in SplitMultipart(strBody, strBoundary))
            {
                SplitPart(strPart, out Dictionary<string, string> dictPartHeaders, out string strPartBody);
                SaveAttachments(dictPartHeaders, strPartBody, iMail, lstAttachments);
            }
            return;
        }

        string strFileName = dictHeaders.TryGetValue("content-disposition", out string strCd) ? Parameter(strCd, "filename") : null;
        strFileName ??= Parameter(strType, "name");
        if (string.IsNullOrEmpty(strFileName))
        {
            return;
        }
        strFileName = Path.GetFileName(DecodeWords(strFileName).Replace('\\', '/'));
        if (strFileName == "" || strFileName == "." || strFileName == "..")
        {
            strFileName = "attachment";
        }
        while (lstAttachments.Contains(strFileName))
        {
            strFileName = "_" + strFileName;
        }
        string strEncoding = dictHeaders.TryGetValue("content-transfer-encoding", out string strCte) ? strCte.Trim().ToLowerInvariant() : "7bit";
        byte[] baContent = strEncoding == "base64" ? Convert.FromBase64String(Regex.Replace(strBody, @"\s", ""))
            : strEncoding == "quoted-printable" ? DecodeQuotedPrintable(strBody)
            : encWire.GetBytes(strBody);
        File.WriteAllBytes(Path.Combine(strFolder, "mail-" + iMail + "-" + strFileName), baContent);
        lstAttachments.Add(strFileName);
    }

    /// <summary>
    /// Splits an entity at its first empty line into headers (names lower-cased, folded lines joined)
    /// and body.
    /// </summary>
    private static void SplitPart(string strEntity, out Dictionary<string, string> dictHeaders, out string strBody)
    {
        dictHeaders = new Dictionary<string, string>();
        int iEnd = strEntity.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string strHead = iEnd < 0 ? strEntity : strEntity.Substring(0, iEnd);
        strBody = iEnd < 0 ? "" : strEntity.Substring(iEnd + 4);
        string strLast = null;
        foreach (string strLine in strHead.Split("\r\n"))
        {
            if ((strLine.StartsWith(' ') || strLine.StartsWith('\t')) && strLast != null)
            {
                dictHeaders[strLast] += " " + strLine.Trim();
                continue;
            }
            int iColon = strLine.IndexOf(':');
            if (iColon <= 0)
            {
                continue;
            }
            strLast = strLine.Substring(0, iColon).Trim().ToLowerInvariant();
            dictHeaders[strLast] = strLine.Substring(iColon + 1).Trim();
        }
    }

    /// <summary>The body parts of a multipart body: the text between "--boundary" lines, up to "--boundary--".</summary>
    private static List<string> SplitMultipart(string strBody, string strBoundary)
    {
        List<string> lstParts = new List<string>();
        StringBuilder sbPart = null;
        foreach (string strLine in strBody.Split("\r\n"))
        {
            string strTrimmed = strLine.TrimEnd();
            if (strTrimmed == "--" + strBoundary || strTrimmed == "--" + strBoundary + "--")
            {
                if (sbPart != null)
                {
                    // The CRLF before a boundary line belongs to the boundary.
                    lstParts.Add(sbPart.Length >= 2 ? sbPart.ToString(0, sbPart.Length - 2) : sbPart.ToString());
                }
                if (strTrimmed == "--" + strBoundary + "--")
                {
                    break;
                }
                sbPart = new StringBuilder();
                continue;
            }
            sbPart?.Append(strLine).Append("\r\n");
        }
        return lstParts;
    }

    /// <summary>A parameter of a structured header (name=value or name="value"), or null.</summary>
    private static string Parameter(string strHeader, string strName)
    {
        Match mParam = Regex.Match(strHeader, @"(?:^|;)\s*" + Regex.Escape(strName) + @"\s*=\s*(?:""((?:[^""\\]|\\.)*)""|([^;\s]+))", RegexOptions.IgnoreCase);
        if (!mParam.Success)
        {
            return null;
        }
        return mParam.Groups[1].Success ? Regex.Replace(mParam.Groups[1].Value, @"\\(.)", "$1") : mParam.Groups[2].Value;
    }

    /// <summary>Quoted-printable to bytes: soft line breaks removed, =XX decoded.</summary>
    private static byte[] DecodeQuotedPrintable(string strBody)
    {
        string strJoined = Regex.Replace(strBody, "=\r\n", "");
        List<byte> lstBytes = new List<byte>(strJoined.Length);
        for (int i = 0; i < strJoined.Length; i++)
        {
            if (strJoined[i] == '=' && i + 2 < strJoined.Length && Uri.IsHexDigit(strJoined[i + 1]) && Uri.IsHexDigit(strJoined[i + 2]))
            {
                lstBytes.Add(Convert.ToByte(strJoined.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                lstBytes.Add((byte)strJoined[i]);
            }
        }
        return lstBytes.ToArray();
    }

    /// <summary>RFC 2047 encoded words (=?charset?B|Q?text?=) decoded; other text left as it is.</summary>
    private static string DecodeWords(string strText)
    {
        string strJoined = Regex.Replace(strText, @"\?=\s+=\?", "?==?");
        return Regex.Replace(strJoined, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", mWord =>
        {
            try
            {
                Encoding encCharset = Encoding.GetEncoding(mWord.Groups[1].Value);
                byte[] baWord = mWord.Groups[2].Value.ToUpperInvariant() == "B"
                    ? Convert.FromBase64String(mWord.Groups[3].Value)
                    : DecodeQuotedPrintable(mWord.Groups[3].Value.Replace('_', ' '));
                return encCharset.GetString(baWord);
            }
            catch (Exception)
            {
                return mWord.Value;
            }
        });
    }
    #endregion
}
