using System;
using System.Messaging;

namespace MSMQHandler
{
    /// <summary>
    /// Writes byte arrays to one MSMQ queue, one message each. Under mono this is Mono's
    /// System.Messaging over RabbitMQ (its default provider; MONO_MESSAGING_PROVIDER may name it).
    /// </summary>
    public class OrdrEQueuewriter
    {
        #region Fields
        private readonly object objLock = new object();
        private readonly MessageQueue mqQueue;
        private readonly IMessageFormatter mfFormatter;
        #endregion

        #region Constructor
        /// <summary>
        /// Opens the queue, creating it when it does not exist.
        /// </summary>
        /// <param name="strQueuePath">Queue path, e.g. .\private$\pgqueue</param>
        /// <param name="enFormat">Body format; Binary writes with BinaryMessageFormatter</param>
        public OrdrEQueuewriter(string strQueuePath, MessageFormat enFormat)
        {
            if (!MessageQueue.Exists(strQueuePath))
            {
                try
                {
                    MessageQueue.Create(strQueuePath);
                }
                catch (MessageQueueException ex)
                {
                    // Another process may have created it in between.
                    if (ex.MessageQueueErrorCode != MessageQueueErrorCode.QueueExists)
                    {
                        throw;
                    }
                }
            }
            mqQueue = new MessageQueue(strQueuePath);
            mfFormatter = new BinaryMessageFormatter();
        }
        #endregion

        #region Write Message
        /// <summary>
        /// Sends the bytes as one message. Failures (including a null array) are thrown to the caller.
        /// </summary>
        /// <param name="baData">Message body</param>
        public void WriteMessage(byte[] baData)
        {
            if (baData == null)
            {
                throw new ArgumentNullException("baData");
            }
            lock (objLock)
            {
                mqQueue.Send(new Message(baData, mfFormatter));
            }
        }
        #endregion
    }
}
