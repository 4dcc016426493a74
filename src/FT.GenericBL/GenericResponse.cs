namespace FT.GenericBL
{
    /// <summary>Result of a business call: a status and the object it returns.</summary>
    public class GenericResponse
    {
        /// <summary>True when the call succeeded.</summary>
        public bool ResponseStatus { get; set; }

        /// <summary>What the call returns (a DataSet, a balance, ...).</summary>
        public object ResponseObject { get; set; }
    }
}
