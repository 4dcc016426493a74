using System;

namespace NetNetServiceExe
{
    /// <summary>
    /// One GTD fund hold sent to the bank, kept until the bank's reply is processed.
    /// </summary>
    public class GTDFundHold
    {
        /// <summary>User (client) id.</summary>
        public string ClientId { get; set; }
        /// <summary>Group id.</summary>
        public string GroupId { get; set; }
        /// <summary>Amount held, in rupees.</summary>
        public double Amount { get; set; }
        /// <summary>Product id ("7" and "8" are allocated directly).</summary>
        public string ProductId { get; set; }
        /// <summary>Periodicities of the product, comma-separated.</summary>
        public string Periodicity { get; set; }
        /// <summary>Time of the request, as text.</summary>
        public string DateTime { get; set; }
        /// <summary>Bank id.</summary>
        public string BankId { get; set; }
        /// <summary>Bank account number.</summary>
        public string BankAccountNo { get; set; }
        /// <summary>Merchant id of the bank and product.</summary>
        public string MerchantId { get; set; }
        /// <summary>PaymentGateway transaction reference number.</summary>
        public string PGTransactionRefNo { get; set; }
        /// <summary>ODIN manager IP.</summary>
        public string ManagerIP { get; set; }
        /// <summary>ODIN manager version.</summary>
        public string ManagerVersion { get; set; }
        /// <summary>Connection string of the ODIN manager's database.</summary>
        public string ODINDBConn { get; set; }
        /// <summary>True when the user is an ODIN user.</summary>
        public bool IsODINUser { get; set; }
        /// <summary>Batch id of the GTD run.</summary>
        public string BatchId { get; set; }
    }
}
