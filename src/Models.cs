using System;
using System.Collections.Generic;

/// <summary>
/// What an API method answers. data is a JSON string, a JObject, a model or a message.
/// </summary>
public class WebResponse
{
    public bool isSuccessful { get; set; }
    public object data { get; set; }
    public string error { get; set; }
    public int code { get; set; }
}

/// <summary>
/// A payment result from the processor's gateway, with the invoices it pays. Its parts have the
/// shapes of the saved-card result's.
/// </summary>
public class PaymentModel
{
    public class GatewayResponse
    {
        public long transactionID { get; set; }
        public PaymentModelSavedCard.AmountDetails amountDetails { get; set; }
        public PaymentModelSavedCard.AccountDetails accountDetails { get; set; }
    }

    public GatewayResponse gatewayResponse { get; set; }
    public PaymentModelSavedCard.RequestDetails requestDetails { get; set; }
    public PaymentModelSavedCard.SurchargeDetails surchargeDetails { get; set; }
    public List<InvoiceDetails> invoicesPaid { get; set; }
}

/// <summary>
/// One invoice of a payment: invoiceID is the job's JobID, invoiceNumber its JobNo.
/// </summary>
public class InvoiceDetails
{
    public string invoiceID { get; set; }
    public string invoiceNumber { get; set; }
    public decimal paymentAmount { get; set; }
}

/// <summary>
/// Jobs for the customer-loyalty service.
/// </summary>
public class LoyaltyLoopModel
{
    public class LoyaltyLoopResponse
    {
        public int jobCount { get; set; }
        public List<job> jobs { get; set; }
    }

    public class job
    {
        public string jobTitle { get; set; }
        public int jobNumber { get; set; }
        public byte jobType { get; set; }
        public string fromJob { get; set; }
        public string dateIn { get; set; }
        public string dateShipped { get; set; }
        public string companyName { get; set; }
        public string address { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string email { get; set; }
        public string title { get; set; }
        public string first { get; set; }
        public string last { get; set; }
        public string phone { get; set; }
        public string phone2 { get; set; }
        public string cell { get; set; }
        public string fax { get; set; }
        public string csr { get; set; }
        public string salesRep { get; set; }
        public string location { get; set; }
        public int cusNo { get; set; }
        public int contactNo { get; set; }
        public decimal total { get; set; }
        public DefaultContact defaultBuyer { get; set; }
        public DefaultContact defaultPayer { get; set; }
    }

    public class DefaultContact
    {
        public string first { get; set; }
        public string last { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }
}
