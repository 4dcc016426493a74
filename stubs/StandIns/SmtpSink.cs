// Stands in for the SMTP server that the program mails its reports through (SMTP_SERVER_IPADDR :
// SMTP_SERVER_PORT, no TLS: SMTP_SSL_FLAG is "false"), e.g. AutoFundnStockHoldForGTD's failure CSVs.
// A mail sink on 127.0.0.1 that hands the protocol to the SmtpServer package (AUTH over plain text
// allowed, any credentials or none accepted) and the MIME parsing to MimeKit.
// Each mail is saved as <folder>/mail-<n>.eml (n goes on after the highest number already there); each
// attachment is decoded to <folder>/mail-<n>-<filename>.
// One line per mail (from, to, subject, attachment names) goes to stdout.
// Usage: StandIns smtp [--port 2525] --folder <dir>
using System.Buffers;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace StandIns;

/// <summary>
/// The SMTP mail sink (mode "smtp").
/// </summary>
public static class SmtpSink
{
    #region Fields
    private static string strFolder = "";
    private static int iLastMail;
    #endregion

    #region Run
    /// <summary>
    /// Parses the options and serves mail until killed.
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
            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, iPort)).AllowUnsecureAuthentication(true).AuthenticationRequired(false))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider spServices = new SmtpServer.ComponentModel.ServiceProvider();
            spServices.Add(new DelegatingUserAuthenticator((strUser, strPassword) => true));
            spServices.Add(new MailFolderStore());
            Task tServer = new SmtpServer.SmtpServer(options, spServices).StartAsync(CancellationToken.None);
            Console.WriteLine("smtp: mail sink listening on 127.0.0.1:" + iPort + ", saving to " + Path.GetFullPath(strFolder));
            tServer.GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("smtp: " + ex.Message);
            return 1;
        }
    }
    #endregion

    #region Store
    /// <summary>
    /// Saves each mail as it came, its attachments decoded beside it, and prints its line.
    /// </summary>
    private sealed class MailFolderStore : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            int iMail = Interlocked.Increment(ref iLastMail);
            string strName = "mail-" + iMail + ".eml";
            byte[] bytMail = buffer.ToArray();
            await File.WriteAllBytesAsync(Path.Combine(strFolder, strName), bytMail, cancellationToken);

            MimeMessage mmMail = MimeMessage.Load(new MemoryStream(bytMail));
            List<string> lstAttachments = new List<string>();
            foreach (MimePart mpPart in mmMail.Attachments.OfType<MimePart>())
            {
                string strFile = "mail-" + iMail + "-" + Path.GetFileName(mpPart.FileName ?? "attachment");
                using (FileStream fsFile = File.Create(Path.Combine(strFolder, strFile)))
                {
                    mpPart.Content.DecodeTo(fsFile, cancellationToken);
                }
                lstAttachments.Add(strFile);
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + strName + ": from " + transaction.From.AsAddress()
                + " to " + string.Join(", ", transaction.To.Select(m => m.AsAddress()))
                + ", subject \"" + mmMail.Subject + "\", attachments: " + (lstAttachments.Count == 0 ? "none" : string.Join(", ", lstAttachments)));
            return SmtpResponse.Ok;
        }
    }
    #endregion
}
