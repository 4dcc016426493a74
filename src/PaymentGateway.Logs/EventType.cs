namespace PaymentGateway.Logs
{
    /// <summary>Kind of an event-log entry; maps onto EventLogEntryType.</summary>
    public enum EventType
    {
        /// <summary>Normal progress.</summary>
        Information,
        /// <summary>Something unusual that did not stop the work.</summary>
        Warning,
        /// <summary>A failure.</summary>
        Error
    }
}
