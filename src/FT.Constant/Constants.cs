namespace FT.Constant
{
    /// <summary>Constant values shared by the services.</summary>
    public static class Constants
    {
        /// <summary>Bank id of the UCO hold-sync depository bank.</summary>
        public const string C_S_BANK_ID_UCOHOLDSYNC = "UCOHOLDSYNC";
    }
}
