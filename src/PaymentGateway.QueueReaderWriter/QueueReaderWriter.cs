using System;
using System.IO;
using System.Messaging;

namespace PaymentGateway.QueueReaderWriter
{
    /// <summary>
    /// Reads and writes byte arrays on one MSMQ queue. Under mono this is Mono's System.Messaging
    /// over RabbitMQ (its default provider; MONO_MESSAGING_PROVIDER may name it).
    /// Every message this class writes uses the binary formatter, as MSMQHandler's writer does,
    /// so a queue holds one body form. ReadToByte gives back the byte array a message was
    /// written from, whatever MessageFormat the reader was opened with: a binary-formatted body
    /// is deserialized, any other body is returned as its raw bytes.
    /// </summary>
    public class QueueReaderWriter
    {
        #region Fields
        // How long IsDataAvailable waits for a message. Mono's RabbitMQ provider subscribes to
        // the queue and waits for the broker to push a message, so a zero wait never sees one.
        private static readonly TimeSpan tsPeekWait = TimeSpan.FromMilliseconds(100);
        // How long ReadToByte waits for the message that IsDataAvailable saw.
        private static readonly TimeSpan tsReceiveWait = TimeSpan.FromSeconds(1);

        // Message.BodyType that BinaryMessageFormatter writes.
        private const int BINARY_BODY_TYPE = 0x300;

        private readonly MSMQHandler.OrdrEQueuewriter objWriter;
        private readonly MessageQueue mqQueue;
        private readonly BinaryMessageFormatter bmfFormatter = new BinaryMessageFormatter();
        #endregion

        #region Constructor
        /// <summary>
        /// Opens the queue, creating it when it does not exist (through MSMQHandler's writer, which
        /// also writes for it).
        /// </summary>
        /// <param name="strQueuePath">Queue path, e.g. .\private$\pgqueue</param>
        /// <param name="enFormat">Format named by the caller; reading and writing do not depend on it</param>
        public QueueReaderWriter(string strQueuePath, MessageFormat enFormat)
        {
            objWriter = new MSMQHandler.OrdrEQueuewriter(strQueuePath, MSMQHandler.MessageFormat.Binary);
            mqQueue = new MessageQueue(strQueuePath);
            mqQueue.MessageReadPropertyFilter.Body = true;
        }
        #endregion

        #region Read
        /// <summary>
        /// True when a message is waiting in the queue (a peek that waits at most 100 ms; the
        /// message stays in the queue). Any other queue error (e.g. the broker cannot be reached) is
        /// thrown.
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                try
                {
                    mqQueue.Peek(tsPeekWait);
                    return true;
                }
                catch (MessageQueueException ex)
                {
                    // No message within the wait: Windows reports IOTimeout, Mono's RabbitMQ
                    // provider Generic ("No Message Available").
                    if (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout
                        || ex.MessageQueueErrorCode == MessageQueueErrorCode.Generic)
                    {
                        return false;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Takes the next message off the queue and returns the byte array it holds. Throws a
        /// MessageQueueException when no message arrives within a second.
        /// </summary>
        /// <returns>The message body as written</returns>
        public byte[] ReadToByte()
        {
            Message msgData = mqQueue.Receive(tsReceiveWait);
            // BinaryMessageFormatter.CanRead is not used: mono's answers true for any body.
            if (msgData.BodyType == BINARY_BODY_TYPE)
            {
                msgData.Formatter = bmfFormatter;
                return (byte[])msgData.Body;
            }

            using (MemoryStream msBody = new MemoryStream())
            {
                msgData.BodyStream.Position = 0;
                msgData.BodyStream.CopyTo(msBody);
                return msBody.ToArray();
            }
        }
        #endregion

        #region Write
        /// <summary>
        /// Sends the bytes as one message, with the binary formatter. Failures (including a null
        /// array) are thrown to the caller.
        /// </summary>
        /// <param name="baData">Message body</param>
        public void WriteMessage(byte[] baData)
        {
            objWriter.WriteMessage(baData);
        }
        #endregion
    }
}
