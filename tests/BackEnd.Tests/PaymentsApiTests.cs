/*
 * Calls PaymentsApi methods inside the hosted site against seeded customers, payments,
 * applications, credits, quick sales, terms, taxes and surcharge settings. It serializes the
 * WebResponse results with Json.NET and inspects them as JSON. Data seeds the tables and returns a
 * new PaymentsApi. Parse turns any data field that arrives as a JSON string into an object.
 * Payments reduces a response to one summary string per payment, which keeps the list assertions
 * short.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// Job 14: PaymentsApi, called as ApiListener calls it (the page stops at the licence gate).
public class PaymentsApiTests
{
    // Payment 1: gateway TX-1 of Acme (parent 400) paying invoice 1001 and order 1002, with a prepaid credit;
    // payment 2: check 1234 of Bolt (program fee) entered by Bob; payment 3: gateway quick sale TX-3 of Acme.
    private static PaymentsApi Data(params string[] more)
    {
        // The surcharge settings row is updated rather than inserted, so it must already exist. In
        // the expected output, 350 with type 0 comes back as the percentage 3.5, and 150 with type
        // 1 as the amount 150.0.
        SiteHost.Exec(new[] {
            "INSERT INTO Customers (CusNo, Name, ParentNo, PayerNo) VALUES (500, 'Acme', 400, 1)",
            "INSERT INTO Customers (CusNo, Name, ProgramFee, CC_Option, ACH_Option, CC_Value, ACH_Value) VALUES (501, 'Bolt', 1, 0, 1, 250, 125)",
            "INSERT INTO Contacts (ContactNo, CusNo, Email) VALUES (1, 500, 'ann@acme.test')",
            "INSERT INTO Jobs (JobNo, JobType, CusNo) VALUES (1001, 3, 500), (1002, 0, 500), (1003, 3, 501)",
            "INSERT INTO Employees (EmpNo, Name) VALUES (0, 'Web'), (2, 'Bob')",
            "INSERT INTO Tokens (TokenID, ContactNo, Name, Token) VALUES (1, 1, 'Ann card', 'tok_abc')",
            "INSERT INTO Payments (PayNo, [Date], Amount, CusNo, PayGroup, PaidBy, Reference, PaymentSource, Surcharge, CardType, TokenId) VALUES (1, #03/01/2026#, 70, 500, 2, 3, 'TX-1', 2, 3, 'Visa', 1)",
            "INSERT INTO Payments (PayNo, [Date], Amount, CusNo, PayGroup, PaidBy, Reference, PaymentSource, ProcessedBy) VALUES (2, #03/05/2026#, 50, 501, 1, 2, '1234', 1, 2)",
            "INSERT INTO Payments (PayNo, [Date], Amount, CusNo, PayGroup, PaidBy, Reference, PaymentSource) VALUES (3, #03/09/2026#, 25, 500, 0, 1, 'TX-3', 2)",
            "INSERT INTO PayApplied (PayNo, JobNo, Amount) VALUES (1, 1001, 40), (1, 1002, 30), (2, 1003, 50)",
            "INSERT INTO Credits (PayNo, Amount) VALUES (1, 10)",
            "INSERT INTO QuickSales (PayNo, QSaleID) VALUES (3, 55)",
            "INSERT INTO Terms (No, Name, Days, AccountingID) VALUES (1, 'Net 30', 30, 'QB-T1'), (2, 'COD', 0, '')",
            "INSERT INTO Taxes (No, Name, TaxPercent, TaxShipping, TaxPostage, RoundUp, Type, Sort, TaxAgency, AccountingID) VALUES (1, 'State', 82500, 1, 0, 1, 2, 3, 'Agency', 'QB-X1')",
            "UPDATE ElsaVexPay SET SurchargeType = 0, SurchargeACHType = 1, SurchargeValue = 350, SurchargeACHValue = 150, SurchargeEnabled = 1, SurchargeACHEnabled = 0"
        }.Concat(more).ToArray());
        return new PaymentsApi();
    }

    private static string Json(params WebResponse[] responses)
    {
        return JsonConvert.SerializeObject(responses);
    }

    // The responses; a data that is a JSON string (GetPayments) is parsed.
    private static JArray Parse(string json)
    {
        JArray all = JArray.Parse(json);
        foreach (JObject r in all)
        {
            // Only strings starting with '{' are parsed, so plain error or message strings stay as
            // they are.
            if (r["data"].Type == JTokenType.String && r["data"].ToString().StartsWith("{")) r["data"] = JObject.Parse(r["data"].ToString());
        }
        return all;
    }

    // "transactionID or checkNumber: invoiceNumber amount, ..." per payment.
    private static string[] Payments(JToken response)
    {
        // A payment without transactionID falls back to checkNumber. A credit or quick-sale entry
        // shows its invoice number text, as in "TX-3: Quick Sale 25".
        return response["data"]["payments"].Select(p => ((string)p["transactionID"] ?? (string)p["checkNumber"]) + ": "
            + string.Join(", ", p["invoicesPaid"].Select(i => i["invoiceNumber"] + " " + i["paymentAmount"]))).ToArray();
    }

    [Fact]
    public void GetPayments_ByDateRange_GivesOneGatewayPaymentPerReference_WithItsCreditAndInvoices()
    {
        // The date range also covers check payment 2, but only gateway payment 1 is returned.
        JObject r = (JObject)Parse(SiteHost.Get().Run(() => Json(Data().GetPayments("03/01/2026", "03/06/2026"))))[0];

        Assert.True((bool)r["isSuccessful"]);
        JToken p = Assert.Single(r["data"]["payments"]);
        Assert.Equal("TX-1", (string)p["transactionID"]);
        Assert.Equal("500", (string)p["customerCode"]);
        Assert.Equal("Acme", (string)p["customerName"]);
        // The amount 70 and the surcharge 3 come from payment 1's columns.
        Assert.Equal("{\"paymentAmount\":70.0,\"surchargeAmount\":3.0,\"surchargeName\":\"Surcharge\"}", p["amountDetails"].ToString(Formatting.None));
        // The prepaid credit of 10 comes first as a CREDIT entry, followed by the PayApplied rows
        // in job order.
        Assert.Equal(new[] { "CREDIT CREDIT 10", "1 1001 40", "2 1002 30" },
            p["invoicesPaid"].Select(i => i["invoiceId"] + " " + i["invoiceNumber"] + " " + i["paymentAmount"]));
    }

    [Fact]
    public void GetPayments_ByReference_OrByDefault_OnlyPositiveGatewayPayments()
    {
        JArray r = Parse(SiteHost.Get().Run(() =>
        {
            PaymentsApi api = Data();
            // The reference lookup returns payment 1 alone. The default call also returns quick
            // sale 3, which has no invoices here.
            return Json(api.GetPayments("", "", "TX-1"), api.GetPayments());
        }));

        Assert.Equal(new[] { "TX-1: CREDIT 10, 1001 40, 1002 30" }, Payments(r[0]));
        Assert.Equal(new[] { "TX-1: CREDIT 10, 1001 40, 1002 30", "TX-3: " }, Payments(r[1]));
    }

    [Fact]
    public void GetAllPayments_ListsEverySourceByPayNo_WithCheckOrTransaction_AndQuickSales()
    {
        JObject r = (JObject)Parse(SiteHost.Get().Run(() => Json(Data().GetAllPayments())))[0];

        Assert.Equal(4, (int)r["data"]["paymentCount"]);
        Assert.Equal(new[] { "1234: 1003 50", "TX-1: CREDIT 10, 1001 40, 1002 30", "TX-3: Quick Sale 25" }, Payments(r));
        // Payment method is the card type for the gateway row and Check for the source-1 row.
        // enteredBy is employee 2's name where ProcessedBy is set and employee 0's name otherwise.
        // parentNo is the customer's ParentNo, 0 for the second customer.
        Assert.Equal(new[] { "2 1 Check Bob 0", "1 2 Visa Web 400", "3 2  Web 400" }, r["data"]["payments"]
            .Select(p => p["paymentNumber"] + " " + p["paymentSource"] + " " + p["paymentMethod"] + " " + p["enteredBy"] + " " + p["parentNo"]));
        // The quick sale's invoiceId is its QSaleID, 55.
        Assert.Equal("55", (string)r["data"]["payments"][2]["invoicesPaid"][0]["invoiceId"]);
    }

    [Fact]
    public void GetAllPayments_SelectsByDatesCustomerParentOrPayNo_AndSkipsANonNumericFilter()
    {
        JArray r = Parse(SiteHost.Get().Run(() =>
        {
            PaymentsApi api = Data();
            // payNo "x" is not numeric and must still give a successful response. Customer 501
            // with parent 0 still finds payment 2.
            return Json(api.GetAllPayments("03/04/2026", "03/10/2026"), api.GetAllPayments(customerNo: "501"), api.GetAllPayments(parentNo: "400"),
                api.GetAllPayments(payNo: "2"), api.GetAllPayments(payNo: "x"), api.GetAllPayments(customerNo: "501", parentNo: "0"));
        }));

        // The date range leaves out payment 1 and keeps the check and the quick sale.
        Assert.Equal(new[] { "1234: 1003 50", "TX-3: Quick Sale 25" }, Payments(r[0]));
        Assert.Equal(new[] { "1234: 1003 50" }, Payments(r[1]));
        Assert.Equal(new[] { "TX-1: CREDIT 10, 1001 40, 1002 30", "TX-3: Quick Sale 25" }, Payments(r[2]));
        Assert.Equal(new[] { "1234: 1003 50" }, Payments(r[3]));
        Assert.True((bool)r[4]["isSuccessful"]);
        Assert.Equal(new[] { "1234: 1003 50" }, Payments(r[5]));
    }

    [Fact]
    public void GetAllPayments_GivesPaymentsWithTheSameReferenceOnceEach()
    {
        JObject r = (JObject)Parse(SiteHost.Get().Run(() => Json(Data(
            "INSERT INTO Payments (PayNo, [Date], Amount, CusNo, PayGroup, PaidBy, Reference, PaymentSource) VALUES (4, #03/02/2026#, 9, 501, 1, 2, '', 1), (5, #03/02/2026#, 8, 501, 1, 2, '', 1)",
            "INSERT INTO PayApplied (PayNo, JobNo, Amount) VALUES (4, 1003, 5), (5, 1003, 6)",
            "INSERT INTO Credits (PayNo, Amount) VALUES (4, 1), (5, 2), (4, 3)").GetAllPayments())))[0];

        // Payments 4 and 5 share an empty reference, yet each appears once. Payment 4's two
        // credits do not repeat it.
        Assert.Equal(new[] { 4, 5, 2, 1, 3 }, r["data"]["payments"].Select(p => (int)p["paymentNumber"]));
    }

    [Fact]
    public void GetAllPayments_WithATableFilter_FiltersSortsAndPagesTheRows()
    {
        // Names starting with ACM in any case are kept, sorted by JobNo with SortOrder -1, and
        // paged from row 1 for 2 rows.
        JObject r = (JObject)Parse(SiteHost.Get().Run(() => Json(Data().GetAllPayments(tableFilterModel: new TableFilterModel
        {
            Filters = new Dictionary<string, object> { { "CustomerName", JObject.Parse("{ value: 'ACM', matchMode: 'startsWith' }") } },
            SortField = "JobNo",
            SortOrder = -1,
            First = 1,
            Rows = 2
        }))))[0];

        Assert.Equal(3, (int)r["data"]["paymentCount"]);
        Assert.Equal(new[] { "TX-1: CREDIT 10, 1001 40", "TX-3: Quick Sale 25" }, Payments(r));
    }

    [Fact]
    public void GetSurchargeDetails_GivesTheGlobalSettings_OrTheCustomersProgramFee()
    {
        JArray r = Parse(SiteHost.Get().Run(() =>
        {
            PaymentsApi api = Data();
            // Customer 501 has a program fee, so its values 250 and 125 replace the global rates.
            // Customer 500 has no fee and gets the global settings. After the settings row is
            // deleted, the call reports an error.
            WebResponse[] set = { api.GetSurchargeDetails(), api.GetSurchargeDetails("501"), api.GetSurchargeDetails("500") };
            SiteHost.Exec("DELETE FROM ElsaVexPay");
            return Json(set.Concat(new[] { api.GetSurchargeDetails() }).ToArray());
        }));

        string global = "{\"surchargeEnabled\":true,\"achSurchargeEnabled\":false,\"surchargeName\":\"Surcharge\",\"surchargeRateType\":\"Percentage\",\"surchargeRate\":3.5,\"achSurchargeRateType\":\"Amount\",\"achSurchargeRate\":150.0}";
        Assert.Equal(global, r[0]["data"].ToString(Formatting.None));
        Assert.Equal(global.Replace("3.5", "2.5").Replace("150.0", "125.0"), r[1]["data"].ToString(Formatting.None));
        Assert.Equal(global, r[2]["data"].ToString(Formatting.None));
        Assert.Equal("No Settings Table Found", (string)r[3]["error"]);
    }

    [Fact]
    public void GetTokenByTransactionId_FindsThePaymentsToken_AnyCase()
    {
        JArray r = Parse(SiteHost.Get().Run(() =>
        {
            PaymentsApi api = Data();
            // The lowercase id must still find payment TX-1's token. TX-9 has no payment.
            return Json(api.GetTokenByTransactionId("tx-1"), api.GetTokenByTransactionId("TX-9"));
        }));

        Assert.Equal("{\"token\":\"tok_abc\",\"customerName\":\"Acme\",\"contactName\":\"Ann card\",\"email\":\"ann@acme.test\"}", r[0]["data"].ToString(Formatting.None));
        Assert.Equal("No Token Found", (string)r[1]["error"]);
    }

    [Fact]
    public void TermsAndTaxes_AreListed_AndTheirAccountingIdsUpdated()
    {
        JArray r = Parse(SiteHost.Get().Run(() =>
        {
            PaymentsApi api = Data();
            // Term 2 and tax 1 exist and are updated. Number 9 exists in neither table, so those
            // calls report failure. The lists read afterwards show the new ids.
            return Json(api.UpdateQBAccountingId("QB-T2", 2), api.UpdateQBAccountingId("QB-T9", 9),
                api.UpdateTaxesQBAccountingId("QB-X2", 1), api.UpdateTaxesQBAccountingId("QB-X9", 9), api.GetPaymentTerms(), api.GetTaxes());
        }));

        Assert.Equal(new[] { "True Terms Accounting ID Updated Successfully", "False No Terms found for Term No: 9",
            "True Taxes Accounting ID Updated Successfully", "False No Tax found for Tax No: 9" }, r.Take(4).Select(x => x["isSuccessful"] + " " + x["data"]));
        Assert.Equal("[{\"termsNumber\":1,\"termsName\":\"Net 30\",\"paymentDays\":30,\"accountingId\":\"QB-T1\"},{\"termsNumber\":2,\"termsName\":\"COD\",\"paymentDays\":0,\"accountingId\":\"QB-T2\"}]",
            r[4]["data"]["paymentTerms"].ToString(Formatting.None));
        // TaxPercent 82500 comes back as 8.25, and the 0/1 columns come back as booleans.
        Assert.Equal("[{\"no\":1,\"name\":\"State\",\"taxPercent\":8.25,\"taxShipping\":true,\"taxPostage\":false,\"roundUp\":true,\"type\":2,\"sort\":3,\"taxAgency\":\"Agency\",\"accountingId\":\"QB-X2\"}]",
            r[5]["data"]["taxes"].ToString(Formatting.None));
    }
}
