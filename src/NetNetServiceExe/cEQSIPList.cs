/*
 * Declares an empty internal trade-list class and a public order-list class made of settable
 * string and integer properties, with no logic, defaults or validation of its own.
 */
namespace NetNetServiceExe
{
    class EQSIPTradeList
    {
    }
    public class EQSIPOrderList
    {
        public string sTransactionId { get; set; }
        public string sSIPId { get; set; }
       public string strOdinRemarks { get; set; }
        public int nServerFailed { get; set; }
        public int nExchResponse { get; set; }
        public string cAccountCode { get; set; }
        public int nTraded { get; set; }
        public int nSurvFailed { get; set; }
        public int intErrorCode { get; set; }
        public int OdinSentStatus { get; set; }

    }
}
