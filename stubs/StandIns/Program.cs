// Stand-ins for the outside servers this project talks to; each listens on 127.0.0.1 only.
// Usage: StandIns <mode> [options]   (see README.md, "Stand-ins")
namespace StandIns;

public static class Program
{
    public static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string[] rest = args.Skip(1).ToArray();
        switch (mode)
        {
            case "sqlserver": return SqlServerStandIn.Run(rest);
            case "http": return HttpStandIn.Run(rest);
            case "odin": return OdinManager.Run(rest);
            case "axis": return AxisSwitch.Run(rest);
            case "bob": return BobSwitch.Run(rest);
            case "queue": return QueueSender.Run(rest);
            case "smtp": return SmtpSink.Run(rest);
            default:
                Console.Error.WriteLine("usage: StandIns <sqlserver|odin|axis|bob|http|smtp|queue> [options]");
                return 2;
        }
    }
}
