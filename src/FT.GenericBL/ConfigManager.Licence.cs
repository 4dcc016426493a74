// Stand-in for the product licence. The licence is outside this project, so this stand-in always
// refuses: DP_ALLOWEDBANKS is always empty and nothing (setting, table row, start, test) fills it.
// NetNetService then writes "License has expired/not taken." and does not start DP auto hold.

namespace FT.GenericBL
{
    public static partial class ConfigManager
    {
        /// <summary>
        /// DP banks that the product licence allows. Stand-in for the licence: always "" (refused).
        /// </summary>
        public static string DP_ALLOWEDBANKS { get { return ""; } }
    }
}
