namespace FT.AdminBL
{
    /// <summary>Admin helpers.</summary>
    public static class CommonMethods
    {
        /// <summary>
        /// Decrypts a stored database password (the DES of NetNetServiceExe.Functions.Decrypting);
        /// "" when it cannot be decrypted.
        /// </summary>
        public static string Decrypting(string strEncrypted)
        {
            return NetNetServiceExe.Functions.Decrypting(strEncrypted);
        }
    }
}
