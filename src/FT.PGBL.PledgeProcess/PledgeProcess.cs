using System;
using System.Collections.Generic;

namespace FT.PGBL.PledgeProcess
{
    /// <summary>
    /// Constants of the pledge process.
    /// </summary>
    public static class Constants
    {
        /// <summary>Depository id of CDSL, as stored in sDepository.</summary>
        public const string C_S_CDSL = "CDSL";
    }

    /// <summary>
    /// CDSL's answer to a pledge inquiry.
    /// </summary>
    public class CDSLPledgeInquiryResponse
    {
        /// <summary>The pledge's details.</summary>
        public CDSLPledgeInquiryDtls pledgeresdtls { get; set; }
    }

    /// <summary>
    /// The details of one pledge in CDSL's answer.
    /// </summary>
    public class CDSLPledgeInquiryDtls
    {
        /// <summary>Request id.</summary>
        public string reqid { get; set; }
        /// <summary>Status of the pledge.</summary>
        public string resstatus { get; set; }
        /// <summary>The ISIN lines.</summary>
        public List<CDSLPledgeIsinDtls> isinresdtls { get; set; }
    }

    /// <summary>
    /// One ISIN line of a pledge.
    /// </summary>
    public class CDSLPledgeIsinDtls
    {
        /// <summary>ISIN.</summary>
        public string isin { get; set; }
        /// <summary>Quantity.</summary>
        public string quantity { get; set; }
        /// <summary>Status of the line.</summary>
        public string status { get; set; }
    }

    /// <summary>
    /// Stores the depositories' answers to pledge inquiries.
    /// </summary>
    public static class ProcessPledgeResponse
    {
        /// <summary>
        /// Stores the pledge's new status and its ISIN lines (finished by the CDSL pledge issue).
        /// </summary>
        public static void ProcessPledgeInquiryResponse(string strDepository, CDSLPledgeInquiryDtls objPledgeDtls)
        {
            throw new NotImplementedException("CDSL pledge issue");
        }

        /// <summary>
        /// The pledge's details as XML (finished by the CDSL pledge issue).
        /// </summary>
        public static string PledgeInquiryDtlsXML(string strDepository, CDSLPledgeInquiryDtls objPledgeDtls)
        {
            throw new NotImplementedException("CDSL pledge issue");
        }
    }
}
