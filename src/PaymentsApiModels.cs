/*
 * Plain data classes with no logic: PlanPayments wraps a count and a list of PlanPayment, each of
 * which holds one PlanAmountDetails and a list of InvoicePaid. PaymentTerms and Taxes each only
 * wrap a list. Under default Newtonsoft serialisation, the property names as written become the
 * JSON keys.
 */
using System;
using System.Collections.Generic;

// The models PaymentsApi answers with (payments, terms, taxes).
namespace Generic_Functions
{
    public class PlanPayments
    {
        /// <summary>
        /// Nothing here keeps paymentCount equal to payments.Count; whoever fills the object sets
        /// both.
        /// </summary>
        public int paymentCount { get; set; }
        public List<PlanPayment> payments { get; set; }
    }

    public class PlanPayment
    {
        public int paymentNumber { get; set; }
        public int paymentSource { get; set; }
        /// <summary>
        /// This is a string, while PaymentModel.GatewayResponse carries transactionID as a long.
        /// </summary>
        public string transactionID { get; set; }
        public string checkNumber { get; set; }
        public string paymentMethod { get; set; }
        public string enteredBy { get; set; }
        public string customerCode { get; set; }
        public string customerName { get; set; }
        public string parentNo { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so a payment with no date set serialises as DateTime.MinValue.
        /// </summary>
        public DateTime createDate { get; set; }
        public PlanAmountDetails amountDetails { get; set; }
        public List<InvoicePaid> invoicesPaid { get; set; }
    }

    /// <summary>
    /// invoiceId and invoiceNumber are the job's JobID and JobNo, or "CREDIT" for a prepaid credit.
    /// </summary>
    public class InvoicePaid
    {
        public string invoiceId { get; set; }
        public string invoiceNumber { get; set; }
        public decimal paymentAmount { get; set; }
    }

    public class PlanAmountDetails
    {
        public decimal paymentAmount { get; set; }
        public decimal surchargeAmount { get; set; }
        public string surchargeName { get; set; }
    }

    public class PaymentTerms
    {
        public List<PaymentTerm> paymentTerms { get; set; }
    }

    public class PaymentTerm
    {
        /// <summary>
        /// A byte, so term numbers and payment days range from 0 to 255.
        /// </summary>
        public byte termsNumber { get; set; }
        public string termsName { get; set; }
        public byte paymentDays { get; set; }
        public string accountingId { get; set; }
    }

    public class Taxes
    {
        public List<Tax> taxes { get; set; }
    }

    /// <summary>
    /// taxPercent is a percent, e.g. 8.25.
    /// </summary>
    public class Tax
    {
        public short no { get; set; }
        public string name { get; set; }
        public decimal taxPercent { get; set; }
        public bool taxShipping { get; set; }
        public bool taxPostage { get; set; }
        public bool roundUp { get; set; }
        public byte type { get; set; }
        public short sort { get; set; }
        public string taxAgency { get; set; }
        public string accountingId { get; set; }
    }
}
