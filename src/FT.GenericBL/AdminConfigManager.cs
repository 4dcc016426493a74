namespace FT.GenericBL
{
    /// <summary>
    /// Admin settings. Values from the PaymentGateway table tbl_Applicationconfig; each key is the member's name.
    /// The table is read once, on first use (ApplicationConfigReader).
    /// </summary>
    public static class AdminConfigManager
    {
        #region Values
        /// <summary>Maximum number of rows of the user-list export.</summary>
        public static int USERLIST_MAX_RECORDS { get { return ApplicationConfigReader.GetNumber(nameof(USERLIST_MAX_RECORDS)); } }
        #endregion
    }
}
