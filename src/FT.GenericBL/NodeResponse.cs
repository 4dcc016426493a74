namespace FT.GenericBL
{
    /// <summary>Reply of the PGDP node service (JSON: {"isSuccess": ..., "message": ...}).</summary>
    public class NodeResponse
    {
        /// <summary>True when the node service handled the request.</summary>
        public bool isSuccess { get; set; }

        /// <summary>The node service's message, e.g. the reason of a failure.</summary>
        public string message { get; set; }
    }
}
