/*
 * Plain data shapes exchanged as JSON. They cover job list requests with paging, sorting and
 * status mappings, and a card payment result with its amount, issuer, account, request and
 * surcharge parts. They also cover the request and response shapes for per-invoice surcharge
 * amounts. Their only behaviour is constructors that create nested objects, so callers can set
 * nested fields without null checks.
 */
using System;
using System.Collections.Generic;
using System.Web;

/// <summary>
/// Job query with paging by start and limit and free-form field/value filters.
/// </summary>
public class GetJobsRequestModel
{
    public int customerNo { get; set; }
    public int contactNo { get; set; }
    public int parentNo { get; set; }
    public int limit { get; set; }
    public int start { get; set; }
    public string sort { get; set; }
    public string dateCreated { get; set; }
    public int jobType { get; set; }
    public List<StatusMapping> statusMappings { get; set; }
    public List<Filter> filters { get; set; }
}
/// <summary>
/// Same shape as GetJobsRequestModel, except the filters list is replaced by a single
/// TableFilterModel.
/// </summary>
public class GetJobsRequestModelV2
{
    public int customerNo { get; set; }
    public int contactNo { get; set; }
    public int parentNo { get; set; }
    public int limit { get; set; }
    public int start { get; set; }
    public string sort { get; set; }
    public string dateCreated { get; set; }
    public int jobType { get; set; }
    public List<StatusMapping> statusMappings { get; set; }
    public TableFilterModel tableFilterModel { get; set; }
}
/// <summary>
/// Links a named status to a list of MIS status ids, with flags for visibility and for showing
/// pricing.
/// </summary>
public class StatusMapping
{
    public string name { get; set; }
    public bool showPricing { get; set; }
    public bool isVisible { get; set; }
    public string code { get; set; }
    public List<onlineJobStatusMap> onlineJobStatusMap { get; set; }
}

public class Filter
{
    public string field { get; set; }
    public string value { get; set; }
}

/// <summary>
/// One MIS status id; isDefault flags an entry within a StatusMapping's list.
/// </summary>
public class onlineJobStatusMap
{
    public int misStatusId { get; set; }
    public bool isDefault { get; set; }
}
/// <summary>
/// Only a container for nested classes; Root is the top-level object and the other classes are its
/// parts.
/// </summary>
public class PaymentModelSavedCard
{
    /// <summary>
    /// Attempted and applied or approved amounts are kept side by side for subtotal, tax, tip and
    /// total.
    /// </summary>
    public class AmountDetails
    {
        public decimal attemptedSubtotalAmount { get; set; }
        public decimal appliedSubtotalAmount { get; set; }
        public decimal attemptedTaxAmount { get; set; }
        public decimal appliedTaxAmount { get; set; }
        public decimal attemptedTipAmount { get; set; }
        public decimal appliedTipAmount { get; set; }
        public decimal attemptedTotalAmount { get; set; }
        public decimal approvedTotalAmount { get; set; }
    }

    public class IssuerResponseDetails
    {
        public string issuerResponseCode { get; set; }
        public string issuerResponseDescription { get; set; }
        public string avsResponseCode { get; set; }
        public string avsResponseDescription { get; set; }
        public string authCode { get; set; }
        public int processingNetwork { get; set; }
    }

    public class AccountDetails
    {
        public int paymentMethod { get; set; }
        public string cardBIN { get; set; }
        public string paymentAccountLast4 { get; set; }
        public string nameOnAccount { get; set; }
        public int expirationMonth { get; set; }
        public int expirationYear { get; set; }
        public int cardEntryMethod { get; set; }
    }

    public class RequestDetails
    {
        /// <summary>
        /// Typed as object, so it can hold any JSON value.
        /// </summary>
        public object authenticationKey { get; set; }
        public string token { get; set; }
        public string customerId { get; set; }
        public string contactId { get; set; }
        public string invoiceNumber { get; set; }
        public string merchantId { get; set; }  
    }
    /// <summary>
    /// Top-level result. invoicesPaid uses InvoiceDetails, and responseDetails holds untyped
    /// entries.
    /// </summary>
    public class Root
    {
        public long transactionID { get; set; }
        public AmountDetails amountDetails { get; set; }
        public IssuerResponseDetails issuerResponseDetails { get; set; }
        public AccountDetails accountDetails { get; set; }
        public string actionGuid { get; set; }
        public bool isSuccessful { get; set; }
        public int responseCode { get; set; }
        public List<object> responseDetails { get; set; }
        public int durationInMilliseconds { get; set; }
        public RequestDetails requestDetails { get; set; }
        public List<InvoiceDetails> invoicesPaid { get; set; }
        public SurchargeDetails surchargeDetails { get; set; }
    }
    /// <summary>
    /// Every surcharge value here, including rate and amount, is a string, unlike the decimals in
    /// MISSurchargeSettings.
    /// </summary>
    public class SurchargeDetails
    {
        public string surchargeEnable { get; set; }
        public string surchargeType { get; set; }
        public string surchargeRate { get; set; }
        public string surchargeText { get; set; }
        public string surchargeAmount { get; set; }
    }
}
/// <summary>
/// Request that lists invoices by number with their amounts; ProvidePaymentActualDetails is a flag
/// sent with it.
/// </summary>
public class BalanceRequestModel
{
    public bool ProvidePaymentActualDetails { get; set; }
    public string CustomerPaymentId { get; set; }

    public string CustomerPaymentNumber { get; set; }

    public string CustomerNumber { get; set; }

    public List<SurchargeInvoiceDetail> Invoices { get; set; }
}

public class SurchargeInvoiceDetail
{
    public string Number { get; set; }

    public decimal Amount { get; set; }
}
public class PaymentSurchargeResponse
{
    /// <summary>
    /// Starts Invoices as an empty list so items can be added at once; the setter can still replace
    /// it.
    /// </summary>
    public PaymentSurchargeResponse()
    {
        Invoices = new List<PaymentSurchargeInfo>();
    }

    public List<PaymentSurchargeInfo> Invoices { get; set; }
}

public class PaymentSurchargeInfo
{
    /// <summary>
    /// Creates both detail objects, and each of those creates its card and ACH details. A new
    /// instance therefore has a full tree whose TotalSurchargeAmount values start at zero.
    /// </summary>
    public PaymentSurchargeInfo()
    {
        PaymentDetails = new ActualPaymentDetails();
        PaymentActualDetails = new ActualPaymentDetails();
    }

    public Int32 CustomerId { get; set; }

    /// <summary>
    /// Nullable, unlike CustomerId.
    /// </summary>
    public Int32? CustomerPaymentId { get; set; }

    public string InvoiceNumber { get; set; }

    public string SurchargeName { get; set; }

    public ActualPaymentDetails PaymentDetails { get; set; }

    public ActualPaymentDetails PaymentActualDetails { get; set; }

    /// <summary>
    /// Not created by the constructor, so it stays null until set.
    /// </summary>
    public MISSurchargeSettings MISSurchargeSettings { get; set; }
}
public class ActualPaymentDetails
{
    public ActualPaymentDetails()
    {
        CardSurchargeDetail = new PaymentSurchargeInfoDetail();
        ACHSurchargeDetail = new PaymentSurchargeInfoDetail();
    }

    public decimal AmountWithoutSurcharge { get; set; }

    public PaymentSurchargeInfoDetail CardSurchargeDetail { get; set; }

    public PaymentSurchargeInfoDetail ACHSurchargeDetail { get; set; }

   
}

public class PaymentSurchargeInfoDetail
{
    public decimal TotalSurchargeAmount { get; set; }
}

/// <summary>
/// Card and ACH surcharges each have their own enabled flag, rate type and rate, while only one
/// surcharge name is shared.
/// </summary>
public class MISSurchargeSettings
{
    public bool surchargeEnabled { get; set; }

    public bool achSurchargeEnabled { get; set; }

    public String surchargeName { get; set; }

    public String surchargeRateType { get; set; }

    public decimal surchargeRate { get; set; }

    public String achSurchargeRateType { get; set; }

    public decimal achSurchargeRate { get; set; }
}
