// Stands in for an ODIN trading manager (the broker's order-management server) as NetNetService's
// OMSConnect talks to it over TCP: login, keep-alive, logout and the payment-gateway data packets.
// The packet layout is the one written at the top of src/NetNetServiceExe/OMSConnect.cs.
// Usage: StandIns odin --port <port> --password <plain> --records <folder>
// Listens on 127.0.0.1 only. A login is accepted when its dealer id is not empty and its password equals
// --password; otherwise it is answered "LOGIN/PASSWORD INCORRECT" and the connection is closed.
// Each data packet is recorded as one line in <records>/odin-packets.txt (appended) and on stdout:
//   <time> from=<ip:port> dealer=<id> code=<Int16 at body offset 7> length=<body bytes> hex=<body bytes in hex>
// Nothing is sent back for a data packet. Several connections are served at once.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns;

public static class OdinManager
{
    const int HeaderLength = 16;          // Int32 length, Int16 code, Int16 error code, Int64 time stamp
    const short KeepAliveCode = 1;
    const short LogoutCode = 2;
    const short DataCode = 13000;         // PGMessageCode.PAYMENT_UPDATE
    const int DealerIdLength = 15;        // Constants.DEALERID_LEN
    const int PasswordLength = 13;        // Constants.DB_PASSWORD_LEN
    const int VersionLength = 20;
    const int LoginBodyLength = DealerIdLength * 2 + PasswordLength * 2 + VersionLength + 2 + 8 + 8;
    const int MaxMessageLength = 1048576;
    const string RefusedText = "LOGIN/PASSWORD INCORRECT";

    static string password = "";
    static string recordsFile = "";
    static readonly object recordsLock = new object();

    public static int Run(string[] args)
    {
        string port = Option(args, "--port");
        string pass = Option(args, "--password");
        string records = Option(args, "--records");
        if (!int.TryParse(port, out int portNo) || pass == null || string.IsNullOrEmpty(records))
        {
            Console.Error.WriteLine("usage: StandIns odin --port <port> --password <plain> --records <folder>");
            return 2;
        }
        password = pass;
        Directory.CreateDirectory(records);
        recordsFile = Path.Combine(records, "odin-packets.txt");

        var listener = new TcpListener(IPAddress.Loopback, portNo);
        listener.Start();
        Console.WriteLine($"odin: ODIN manager stand-in listening on 127.0.0.1:{portNo}, records in {recordsFile}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            var thread = new Thread(() => Serve(client)) { IsBackground = true };
            thread.Start();
        }
    }

    static string Option(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == name) return args[i + 1];
        }
        return null;
    }

    static void Serve(TcpClient client)
    {
        string from = client.Client.RemoteEndPoint?.ToString() ?? "?";
        string dealer = "";
        try
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();

                // The first message is the login, whatever its code.
                if (!ReadMessage(stream, out short loginCode, out byte[] login))
                {
                    Console.WriteLine($"odin: {from} closed before logging in");
                    return;
                }
                if (login.Length < LoginBodyLength)
                {
                    Console.WriteLine($"odin: {from} login code {loginCode}: body of {login.Length} bytes, {LoginBodyLength} expected; refused");
                    WriteMessage(stream, loginCode, 1, Encoding.ASCII.GetBytes(RefusedText));
                    return;
                }
                int offset = 0;
                dealer = Text(login, ref offset, DealerIdLength);
                string group = Text(login, ref offset, DealerIdLength);
                string given = Text(login, ref offset, PasswordLength);
                string newPassword = Text(login, ref offset, PasswordLength);
                string version = Text(login, ref offset, VersionLength);
                short userType = BitConverter.ToInt16(login, offset);
                long key1 = BitConverter.ToInt64(login, offset + 2);
                long key3 = BitConverter.ToInt64(login, offset + 10);
                bool accepted = dealer != "" && given == password;
                Console.WriteLine($"odin: {from} login code {loginCode} dealer={dealer} group={group} version={version} usertype={userType} key1={key1} key3={key3} newpassword={(newPassword == "" ? "no" : "yes")}: {(accepted ? "accepted" : "refused")}");
                if (!accepted)
                {
                    WriteMessage(stream, loginCode, 1, Encoding.ASCII.GetBytes(RefusedText));
                    return;
                }
                WriteMessage(stream, loginCode, 0, Encoding.ASCII.GetBytes("LOGIN SUCCESSFUL " + dealer));

                while (ReadMessage(stream, out short code, out byte[] body))
                {
                    if (code == KeepAliveCode)
                    {
                        Console.WriteLine($"odin: {from} dealer={dealer} keep-alive");
                        WriteMessage(stream, KeepAliveCode, 0, Array.Empty<byte>());
                    }
                    else if (code == LogoutCode)
                    {
                        Console.WriteLine($"odin: {from} dealer={dealer} logout");
                        return;
                    }
                    else if (code == DataCode)
                    {
                        Record(from, dealer, body);
                    }
                    else
                    {
                        Console.WriteLine($"odin: {from} dealer={dealer} unknown message code {code}, {body.Length} bytes, ignored");
                    }
                }
                Console.WriteLine($"odin: {from} dealer={dealer} closed the connection");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"odin: {from} dealer={dealer} connection ended: {ex.Message}");
        }
    }

    static void Record(string from, string dealer, byte[] body)
    {
        short code = body.Length >= 9 ? BitConverter.ToInt16(body, 7) : (short)0;
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} from={from} dealer={dealer} code={code} length={body.Length} hex={Convert.ToHexString(body)}";
        lock (recordsLock)
        {
            File.AppendAllText(recordsFile, line + Environment.NewLine);
            Console.WriteLine("odin: packet " + line);
        }
    }

    static string Text(byte[] buffer, ref int offset, int length)
    {
        string text = Encoding.ASCII.GetString(buffer, offset, length).TrimEnd('\0').Trim();
        offset += length;
        return text;
    }

    static bool ReadMessage(NetworkStream stream, out short code, out byte[] body)
    {
        code = 0;
        body = null;
        byte[] lengthBytes = new byte[4];
        if (stream.ReadAtLeast(lengthBytes, 4, false) < 4) return false;
        int length = BitConverter.ToInt32(lengthBytes, 0);
        if (length < HeaderLength - 4 || length > MaxMessageLength)
            throw new InvalidDataException($"invalid message length {length}");
        byte[] message = new byte[length];
        if (stream.ReadAtLeast(message, length, false) < length) return false;
        code = BitConverter.ToInt16(message, 0);
        body = message.AsSpan(HeaderLength - 4).ToArray();
        return true;
    }

    static void WriteMessage(NetworkStream stream, short code, short errorCode, byte[] body)
    {
        byte[] message = new byte[HeaderLength + body.Length];
        BitConverter.GetBytes(HeaderLength - 4 + body.Length).CopyTo(message, 0);
        BitConverter.GetBytes(code).CopyTo(message, 4);
        BitConverter.GetBytes(errorCode).CopyTo(message, 6);
        BitConverter.GetBytes(long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"))).CopyTo(message, 8);
        body.CopyTo(message, HeaderLength);
        stream.Write(message, 0, message.Length);
        stream.Flush();
    }
}
