namespace NetNetServiceExe
{
  
    /// <summary>
    /// The values 0 to 3 are explicit, so casting to or from int stays stable if the members
    /// are reordered.
    /// </summary>
    public enum MessageType
    {
        Information = 0,
        Warning = 1,
        Error = 2,
        Success = 3
    }

    internal struct tagMessageHeader
    {
        public short shortMsgCode;
    }

    internal struct tagPGMessageHeader
    {
        public long lTimeStamp;
        public string sAlphaChar;
        public PGMessageCode enumMsgCode;
        public short shortErrorCode;
        public char[] cTimeStamp1;
        public short shortMessageLength;
        public short shortMarketSegmentId;
    }

    internal enum PGMessageCode
    {
        /// <summary>
        /// This is the only member, set to 13000, so the default value 0 of a new header matches no
        /// named code.
        /// </summary>
        PAYMENT_UPDATE = 13000
    }
}
