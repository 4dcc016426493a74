// Stand-in for the web services the program calls over HTTP: the PGDP node service (/pgdp/),
// CDSL's pledge API (/cdsl/) and the BOB depository bank (/bobdp/). Listens on 127.0.0.1 only.
// Usage: StandIns http --port 18080 --records <folder> [route options, see each route's file]
// Each route lives in a file of its own and implements one of the partial methods below.
using System.Net;
using System.Text;

namespace StandIns;

public static partial class HttpStandIn
{
    /// <summary>Options of the command line (--name value), for the routes.</summary>
    private static readonly Dictionary<string, string> dictOptions = new(StringComparer.OrdinalIgnoreCase);

    public static int Run(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2) dictOptions[args[i].TrimStart('-')] = args[i + 1];
        string strPort = Option("port", "18080");
        Directory.CreateDirectory(Option("records", "."));
        using var oListener = new HttpListener();
        oListener.Prefixes.Add($"http://127.0.0.1:{strPort}/");
        oListener.Start();
        Console.WriteLine($"http listening on 127.0.0.1:{strPort}");
        while (true)
        {
            HttpListenerContext oContext = oListener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(oContext));
        }
    }

    private static void Serve(HttpListenerContext oContext)
    {
        try
        {
            string strPath = oContext.Request.Url.AbsolutePath;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {oContext.Request.HttpMethod} {oContext.Request.Url.PathAndQuery}");
            bool bHandled = false;
            if (strPath.StartsWith("/pgdp/", StringComparison.OrdinalIgnoreCase)) HandlePgdp(oContext, ref bHandled);
            else if (strPath.StartsWith("/cdsl/", StringComparison.OrdinalIgnoreCase)) HandleCdsl(oContext, ref bHandled);
            else if (strPath.StartsWith("/bobdp/", StringComparison.OrdinalIgnoreCase)) HandleBobDepository(oContext, ref bHandled);
            if (!bHandled) Reply(oContext, 404, "text/plain", "No such route: " + strPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            try { Reply(oContext, 500, "text/plain", ex.Message); } catch (Exception) { }
        }
    }

    static partial void HandlePgdp(HttpListenerContext oContext, ref bool bHandled);
    static partial void HandleCdsl(HttpListenerContext oContext, ref bool bHandled);
    static partial void HandleBobDepository(HttpListenerContext oContext, ref bool bHandled);

    /// <summary>A command-line option, or its default.</summary>
    private static string Option(string strName, string strDefault) => dictOptions.TryGetValue(strName, out string strValue) ? strValue : strDefault;

    /// <summary>The request's body as text.</summary>
    private static string Body(HttpListenerContext oContext)
    {
        using var oReader = new StreamReader(oContext.Request.InputStream, Encoding.UTF8);
        return oReader.ReadToEnd();
    }

    /// <summary>Writes the reply and closes it.</summary>
    private static void Reply(HttpListenerContext oContext, int iStatus, string strContentType, string strBody)
    {
        byte[] abBody = Encoding.UTF8.GetBytes(strBody);
        oContext.Response.StatusCode = iStatus;
        oContext.Response.ContentType = strContentType;
        oContext.Response.ContentLength64 = abBody.Length;
        oContext.Response.OutputStream.Write(abBody, 0, abBody.Length);
        oContext.Response.Close();
        Console.WriteLine($"  -> {iStatus} {strBody}");
    }

    /// <summary>Appends one line to a record file under --records, where a person or a test reads it.</summary>
    private static void Record(string strFile, string strLine)
    {
        lock (dictOptions)
        {
            File.AppendAllText(Path.Combine(Option("records", "."), strFile), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {strLine}{Environment.NewLine}");
        }
    }
}
