// Stands in for the WebAdmin site's queue writes: sends ONE message to a named MSMQ queue, as the site
// would, so a person can feed the queue-driven jobs (the fund-upload queue read by
// clsFundUploadHoldProcessor, the DP auto-hold queue read by clsDPAutoHoldProcessor, NetNetService's
// packet queue read by QueueReaderWriter.ReadToByte).
// The program's queues are Mono's System.Messaging over RabbitMQ (the Mono.Messaging.RabbitMQ provider).
// A net10.0 program cannot load that provider, so this mode publishes the AMQP message exactly as the
// provider's Send does: the queue path is parsed as Mono's QueueReference does (".\private$\name" is the
// RabbitMQ queue "private$\name" on the local broker), the queue is declared as the provider declares it
// (not durable, not exclusive, not auto-delete, no arguments) and the message goes to the default
// exchange with the queue name as routing key, with the provider's basic properties (message id
// "<guid>\0", timestamp, priority 3, transient) and its header table (BodyType, SourceMachine, the
// System.Messaging defaults of a new Message).
// Bodies:
//   --text "<body>"  the ASCII bytes as the message's body stream, BodyType 0: the two text readers read
//                    BodyStream raw and decode it as ASCII, so a formatter's framing would corrupt field 1.
//   --file <file>    the file's bytes as BinaryMessageFormatter writes a byte[] (BodyType 0x300), which is
//                    what MSMQHandler.OrdrEQueuewriter writes and QueueReaderWriter.ReadToByte deserializes.
// Usage: StandIns queue --path <queue path> (--text "<body>" | --file <file>) [--amqp-port 5672]
using System.Text;
using RabbitMQ.Client;

namespace StandIns;

/// <summary>
/// Sends one message to a queue as the WebAdmin site would (mode "queue").
/// </summary>
public static class QueueSender
{
    #region Constants
    /// <summary>Message.BodyType of a message whose body stream was set directly (no formatter).</summary>
    private const int BODY_TYPE_RAW = 0;
    /// <summary>Message.BodyType that BinaryMessageFormatter writes.</summary>
    private const int BODY_TYPE_BINARY = 0x300;
    /// <summary>MessagePriority.Normal, which the provider writes as the AMQP priority.</summary>
    private const byte PRIORITY_NORMAL = 3;
    #endregion

    #region Run
    /// <summary>
    /// Parses the options, builds the body and publishes the message. Returns 0 when the broker took it.
    /// </summary>
    public static int Run(string[] args)
    {
        string strPath = null, strText = null, strFile = null;
        int iAmqpPort = 5672;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--path": strPath = args[i + 1]; break;
                case "--text": strText = args[i + 1]; break;
                case "--file": strFile = args[i + 1]; break;
                case "--amqp-port": iAmqpPort = Convert.ToInt32(args[i + 1]); break;
                default:
                    Console.Error.WriteLine("queue: unknown option " + args[i]);
                    return 2;
            }
        }
        if (args.Length % 2 != 0 || string.IsNullOrEmpty(strPath) || (strText == null) == (strFile == null))
        {
            Console.Error.WriteLine("usage: StandIns queue --path <queue path> (--text \"<body>\" | --file <file>) [--amqp-port 5672]");
            return 2;
        }

        try
        {
            string strQueue = QueueName(strPath);
            byte[] baBody;
            int iBodyType;
            string strWhat;
            if (strText != null)
            {
                if (strText.Any(c => c > 0x7F))
                {
                    Console.Error.WriteLine("queue: --text must be ASCII (the readers decode the body as ASCII)");
                    return 2;
                }
                baBody = Encoding.ASCII.GetBytes(strText);
                iBodyType = BODY_TYPE_RAW;
                strWhat = "text \"" + strText + "\"";
            }
            else
            {
                byte[] baData = File.ReadAllBytes(strFile);
                baBody = BinaryFormattedByteArray(baData);
                iBodyType = BODY_TYPE_BINARY;
                strWhat = baData.Length + " byte(s) of " + strFile + " as a binary-formatted byte[]";
            }

            Publish(iAmqpPort, strQueue, baBody, iBodyType).GetAwaiter().GetResult();
            Console.WriteLine("queue: sent " + strWhat + " (" + baBody.Length + " body byte(s), BodyType " + iBodyType + ") to RabbitMQ queue " + strQueue);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("queue: " + ex.Message);
            return 1;
        }
    }
    #endregion

    #region Queue path
    /// <summary>
    /// The RabbitMQ queue name of an MSMQ path, as Mono's QueueReference.Parse gives it: leading
    /// backslashes dropped, then "host\private$\name" is "private$\name", "host\name" is "name" and a
    /// bare "name" is itself. Only the local machine ("." or "localhost") is served.
    /// </summary>
    private static string QueueName(string strPath)
    {
        string[] arrParts = strPath.TrimStart('\\').Split('\\', 3);
        if (arrParts.Length == 1)
        {
            return arrParts[0];
        }
        string strHost = arrParts[0];
        if (strHost != "." && !strHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) && strHost != "127.0.0.1")
        {
            throw new ArgumentException("only queues on this machine are served (path " + strPath + ")");
        }
        if (arrParts.Length == 2)
        {
            return arrParts[1];
        }
        return arrParts[1].ToLowerInvariant() == "private$" ? "private$\\" + arrParts[2] : arrParts[2];
    }
    #endregion

    #region Body
    /// <summary>
    /// A byte[] as BinaryFormatter serializes it ([MS-NRBF]): SerializationHeaderRecord (root id 1,
    /// header id -1, version 1.0), ArraySinglePrimitive (object id 1, length, PrimitiveType Byte = 2)
    /// followed by the bytes, and MessageEnd.
    /// </summary>
    private static byte[] BinaryFormattedByteArray(byte[] baData)
    {
        using MemoryStream msBody = new MemoryStream();
        using BinaryWriter bwBody = new BinaryWriter(msBody);
        bwBody.Write((byte)0x00);   // SerializedStreamHeader
        bwBody.Write(1);            // RootId
        bwBody.Write(-1);           // HeaderId
        bwBody.Write(1);            // MajorVersion
        bwBody.Write(0);            // MinorVersion
        bwBody.Write((byte)0x0F);   // ArraySinglePrimitive
        bwBody.Write(1);            // ObjectId
        bwBody.Write(baData.Length);
        bwBody.Write((byte)0x02);   // PrimitiveTypeEnum.Byte
        bwBody.Write(baData);
        bwBody.Write((byte)0x0B);   // MessageEnd
        bwBody.Flush();
        return msBody.ToArray();
    }
    #endregion

    #region Publish
    /// <summary>
    /// Declares the queue and publishes the body with the properties and headers that Mono's provider
    /// (MessageFactory.WriteMessage) gives a new System.Messaging.Message. Header value types matter: the
    /// provider's reader casts them (long SenderVersion and time spans, int enums, bool flags, long
    /// strings for text and byte arrays).
    /// </summary>
    private static async Task Publish(int iAmqpPort, string strQueue, byte[] baBody, int iBodyType)
    {
        ConnectionFactory cfFactory = new ConnectionFactory { HostName = "127.0.0.1", Port = iAmqpPort };
        await using IConnection cnBroker = await cfFactory.CreateConnectionAsync();
        await using IChannel chChannel = await cnBroker.CreateChannelAsync();
        await chChannel.QueueDeclareAsync(strQueue, false, false, false, null);

        Dictionary<string, object> dictHeaders = new Dictionary<string, object>
        {
            ["SenderVersion"] = 0L,
            ["SourceMachine"] = Environment.MachineName,
            ["BodyType"] = iBodyType,
            ["AcknowledgeType"] = 0,                      // AcknowledgeTypes.None
            ["AppSpecific"] = 0,
            ["AuthenticationProviderName"] = "Microsoft Base Cryptographic Provider, Ver. 1.0",
            ["AuthenticationProviderType"] = 1,           // CryptographicProviderType.RsaFull
            ["ConnectorType"] = Guid.Empty.ToString(),
            ["DestinationSymmetricKey"] = new byte[0],
            ["DigitalSignature"] = new byte[0],
            ["EncryptionAlgorithm"] = 0x6602,             // EncryptionAlgorithm.Rc2
            ["Extension"] = new byte[0],
            ["HashAlgorithm"] = 0x8004,                   // HashAlgorithm.Sha
            ["Label"] = "",
            ["SenderCertificate"] = new byte[0],
            ["TimeToBeReceived"] = 0L,
            ["TimeToReachQueue"] = 0L,
            ["UseAuthentication"] = false,
            ["UseDeadLetterQueue"] = false,
            ["UseEncryption"] = false,
        };
        BasicProperties bpProperties = new BasicProperties
        {
            MessageId = Guid.NewGuid().ToString() + "\\0",
            Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            Priority = PRIORITY_NORMAL,
            DeliveryMode = DeliveryModes.Transient,
            Headers = dictHeaders,
        };
        await chChannel.BasicPublishAsync("", strQueue, false, bpProperties, baBody);
    }
    #endregion
}
