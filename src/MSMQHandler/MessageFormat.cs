namespace MSMQHandler
{
    /// <summary>How OrdrEQueuewriter writes a message body.</summary>
    public enum MessageFormat
    {
        /// <summary>The byte array is written with the binary formatter (BinaryMessageFormatter).</summary>
        Binary
    }
}
