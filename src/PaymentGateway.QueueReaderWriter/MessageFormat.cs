namespace PaymentGateway.QueueReaderWriter
{
    /// <summary>
    /// Body format a QueueReaderWriter is opened with. Reading does not depend on it: every
    /// message is read back as the byte array it was written from (see QueueReaderWriter).
    /// </summary>
    public enum MessageFormat
    {
        /// <summary>XML body.</summary>
        Xml,
        /// <summary>Byte-array body.</summary>
        Bytes,
        /// <summary>Text body.</summary>
        Text
    }
}
