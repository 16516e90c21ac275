/*
 * Checks how incoming payments are recorded. Each test seeds one customer's jobs through Jobs,
 * calls a payment method of DataBase or the gateway API class, and flattens the Jobs, Payments,
 * PayApplied and AuditTrail rows with State into pipe-joined lines that are compared exactly. In
 * the expected lines, a paid job's balance falls by the amount and Paid goes negative by it. Each
 * call or batch writes one Payments row and one PayApplied row per job, and in these cases only
 * invoices get an audit row. A refusal is checked by its returned message and by the tables
 * staying as seeded.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

// Jobs 10, 11 and 16: the payment webhooks stop at the licence gate, so these call the classes the pages
// (and ApiListener) call, on a new database each.
public class PaymentTests
{
    /// <summary>
    /// Day uses the date format of the payment notes, and Iso the format Rows gives to DateTime
    /// values. Both are taken once, so they match the day of the run.
    /// </summary>
    private static readonly string Day = DateTime.Now.ToString("MM/dd/yyyy");
    private static readonly string Iso = DateTime.Today.ToString("yyyy-MM-dd");

    // Customer 500 with an invoice (JobID 1, PayPal invoice INV2-AAAA), an order (JobID 2) and an estimate (JobID 3).
    private static void Jobs(params string[] more)
    {
        // No JobIDs are given. The expected lines and State's ORDER BY JobID treat the three jobs
        // as 1, 2 and 3 in insert order, and any extra statements run after them.
        SiteHost.Exec(new[] {
            "INSERT INTO Customers (CusNo, Name) VALUES (500, 'Acme')",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, Balance, Paid, InvoiceNote, ExternalInvoiceID) VALUES (1001, 3, 500, 100, 0, 'Old note', 'INV2-AAAA')",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, Balance, Paid, InvoiceNote, ExternalInvoiceID) VALUES (1002, 0, 500, 80, -20, '', 'INV2-BBBB')",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, Balance, Paid, InvoiceNote) VALUES (1003, 1, 500, 70, 0, '')" }.Concat(more).ToArray());
    }

    private static string[] Rows(string sql)
    {
        // Each row becomes its values joined with '|', with dates written as yyyy-MM-dd so they
        // compare with Iso. A null prints as an empty string, which is why an unpaid job's
        // DatePaid field is empty.
        return new DataBase().GetDataTable(sql).Rows.Cast<DataRow>()
            .Select(r => string.Join("|", r.ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : v.ToString()))).ToArray();
    }

    // Jobs, payments, the invoices applied (PayNo apart) and the audit trail, one line each.
    private static string[] State(params string[] first)
    {
        // The caller's lines come first. The 'applied to' line lists the distinct PayNo values in
        // PayApplied, so it reads "applied to " when nothing was applied.
        return first.Concat(Rows("SELECT 'job', JobNo, Balance, Paid, DatePaid, InvoiceNote FROM Jobs ORDER BY JobID"))
            .Concat(Rows("SELECT 'pay', PayNo, Amount, CusNo, PayGroup, PaidBy, Reference, Appliedto, PaymentSource, Surcharge FROM Payments ORDER BY PayNo"))
            .Concat(Rows("SELECT 'applied', JobNo, Amount FROM PayApplied ORDER BY JobNo"))
            .Concat(new[] { "applied to " + string.Join(",", Rows("SELECT PayNo FROM PayApplied").Distinct()) })
            .Concat(Rows("SELECT 'audit', TransNo, JobNo, Paid, Balance, JobType FROM AuditTrail ORDER BY TransNo")).ToArray();
    }

    [Fact]
    public void PayPalInvoicePaid_PaysTheJobOfTheInvoiceId_AndThePageSeesTheReferenceAsDone()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs();
            DataBase db = new DataBase();
            db.PaypalInvoicePaid("INV2-AAAA", "40.50", "WH-1");
            // PayPalListener's check against a repeated event
            int seen = db.GetDataTable("SELECT * FROM Payments WHERE Reference = '" + "WH-1" + "'", "dataset").Rows.Count;
            return State("seen " + seen);
        });

        // 40.50 off a balance of 100 leaves 59.5 and Paid -40.5. The payment note is appended
        // below the old note on a new line.
        Assert.Equal(new[] {
            "seen 1",
            "job|1001|59.5|-40.5|" + Iso + "|Old note\r\nPayment $40.50 PayPal " + Day,
            "job|1002|80|-20||",
            "job|1003|70|0||",
            "pay|1|40.5|500|2|4|WH-1|1001|0|0",
            "applied|1001|40.5",
            "applied to 1",
            "audit|1|1001|-40.5|-40.5|0" }, state);
    }

    [Fact]
    public void PayPalInvoicePaid_OnAnOrder_TakesTheNextPayNo_PrependsTheNote_AndWritesNoAudit()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            // Payment 7 already exists, so the new payment must take PayNo 8. With alert 251 set
            // to this text, the note is expected ahead of the job's empty InvoiceNote, followed by
            // a line break.
            Jobs("INSERT INTO Payments (PayNo, Amount) VALUES (7, 5)",
                "UPDATE CustomerAlerts SET AlertText = '0,0,0,0,0,0,0,1,0,0,1' WHERE AlertType = 251");
            new DataBase().PaypalInvoicePaid("INV2-BBBB", "30", "WH-2");
            return State();
        });

        // Balance 80 less 30 is 50, and Paid -20 less 30 is -50.
        Assert.Contains("job|1002|50|-50|" + Iso + "|Payment $30 PayPal " + Day + "\r\n", state);
        // This order payment is written with PayGroup 1, where the invoice payment above had 2.
        Assert.Contains("pay|8|30|500|1|4|WH-2|1002|0|0", state);
        Assert.Contains("applied to 8", state);
        Assert.DoesNotContain(state, s => s.StartsWith("audit"));
    }

    [Fact]
    public void PayPalInvoicePaid_KeepsTheCents_WorksWithoutTheNoteSetting_AndWritesNothingForAnUnknownInvoice()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            // Job 1004 is an invoice with a balance in cents, and deleting alert 251 removes the
            // note setting entirely.
            Jobs("INSERT INTO Jobs (JobNo, JobType, CusNo, Balance, Paid, InvoiceNote, ExternalInvoiceID) VALUES (1004, 3, 500, 12345.67, 0, '', 'INV2-CCCC')",
                "DELETE FROM CustomerAlerts WHERE AlertType = 251");
            DataBase db = new DataBase();
            // The unknown invoice writes nothing, so the later payment still gets PayNo 1.
            db.PaypalInvoicePaid("INV2-ZZZZ", "10", "WH-9");
            db.PaypalInvoicePaid("INV2-CCCC", "0.01", "WH-3");
            return State();
        });

        // 12345.67 less 0.01 is 12345.66, and without the setting no note text is added.
        Assert.Contains("job|1004|12345.66|-0.01|" + Iso + "|", state);
        Assert.Equal(new[] { "pay|1|0.01|500|2|4|WH-3|1004|0|0", "applied|1004|0.01", "applied to 1" },
            state.Where(s => s.StartsWith("pay") || s.StartsWith("applied")));
    }

    [Fact]
    public void ElsaVexPayInvoicePaidOld_PaysTheOrderNumber_NotAnEstimateOfTheSameNumber()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            // An estimate with the same number 1001 is added. The payment must land on the invoice
            // seeded first, and the estimate must keep its balance of 90.
            Jobs("INSERT INTO Jobs (JobNo, JobType, CusNo, Balance, Paid, InvoiceNote) VALUES (1001, 1, 500, 90, 0, 'Estimate')");
            return State("result " + new DataBase().ElsaVexPayInvoicePaidOld("1001", "40.50", "TX-1"));
        });

        // An empty result means success. This method writes PaidBy 3 and PaymentSource 2 on the
        // payment and JobType 3 on the audit row, whereas the PayPal path writes 4, 0 and 0.
        Assert.Equal(new[] {
            "result ",
            "job|1001|59.5|-40.5|" + Iso + "|Old note\r\nPayment $40.50 ElsaVex Pay  " + Day,
            "job|1002|80|-20||",
            "job|1003|70|0||",
            "job|1001|90|0||Estimate",
            "pay|1|40.5|500|2|3|TX-1|1001|2|0",
            "applied|1001|40.5",
            "applied to 1",
            "audit|1|1001|-40.5|-40.5|3" }, state);
    }

    [Fact]
    public void ElsaVexPayInvoicePaidOld_RefusesUnknownOrderOverpaymentAndOtherJobTypes_WritingNothing()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs();
            DataBase db = new DataBase();
            // The three refusals are an unknown number, 100.01 against a balance of 100, and 1003,
            // an estimate, which is reported as an order not found.
            return State(db.ElsaVexPayInvoicePaidOld("9999", "10", "TX-1"),
                db.ElsaVexPayInvoicePaidOld("1001", "100.01", "TX-2"),
                db.ElsaVexPayInvoicePaidOld("1003", "10", "TX-3"));
        });

        Assert.EndsWith("- Order not found - payment not received, Order No: 9999", state[0]);
        Assert.EndsWith("- The amount paid from ElsaVex Pay was greater then the Job balance.", state[1]);
        Assert.EndsWith("- Order not found - payment not received, Order No: 1003", state[2]);
        // With the three messages skipped, only the untouched jobs remain, with no payment,
        // applied or audit line.
        Assert.Equal(new[] { "job|1001|100|0||Old note", "job|1002|80|-20||", "job|1003|70|0||", "applied to " }, state.Skip(3));
    }

    [Fact]
    public void ElsaVexPay_WithoutTheNoteSetting_PaysEachWay()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs("DELETE FROM CustomerAlerts WHERE AlertType = 251");
            DataBase db = new DataBase();
            // The single-job calls and the batch calls, old and new, through DataBase and through
            // the API class, all pay without the note setting. Job 1001 takes 10 + 5 + 5 = 20,
            // leaving 80 and -20. Job 1002 takes 5 + 5 = 10, leaving 70 and -30.
            return State(db.ElsaVexPayInvoicePaidOld("1002", "5", "TX-1"), db.ElsaVexPayInvoicePaid("1001", "10", "TX-2", "0"),
                db.ElsaVexPayInvoicePaid(null, Card("0", Invoice("1", "1001", 5m))),
                new ElsaVexPayApi().ElsaVexPayInvoicePaid(null, Card("0", Invoice("1", "1001", 5m))), new ElsaVexPayApi().ElsaVexPayInvoicePaid("1002", "5", "TX-3", "0"));
        });

        Assert.Equal(new[] { "", "", "", "", "", "job|1001|80|-20|" + Iso + "|Old note", "job|1002|70|-30|" + Iso + "|" }, state.Take(7));
    }

    [Fact]
    public void ElsaVexPay_APaymentThatCannotBeAdded_IsReportedAndAppliedToNothing()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs();
            DataBase db = new DataBase();
            // The last argument and the card's customerId carry C-600 where the other tests pass 0
            // or a number. Both calls must report the payment as not recorded.
            return State(db.ElsaVexPayInvoicePaid("1001", "10", "TX-1", "C-600"), db.ElsaVexPayInvoicePaid(null, Card("C-600", Invoice("2", "1002", 10m))));
        });

        Assert.EndsWith("- Payment not recorded, Order No: 1001", state[0]);
        Assert.EndsWith("- Payment not recorded, Order No: 1002", state[1]);
        // No payment, applied or audit row may remain.
        Assert.Equal(new[] { "applied to " }, state.Where(s => s.StartsWith("applied") || s.StartsWith("audit") || s.StartsWith("pay")));
    }

    /// <summary>
    /// Builds a saved-card result with transaction 777 and payment method 2. The approved total is
    /// the invoice amounts plus the fixed surcharge of 3; for example, 40 + 30 gives 73.
    /// </summary>
    private static PaymentModelSavedCard.Root Card(string customerId, params InvoiceDetails[] invoices)
    {
        return new PaymentModelSavedCard.Root
        {
            transactionID = 777,
            amountDetails = new PaymentModelSavedCard.AmountDetails { approvedTotalAmount = invoices.Sum(i => i.paymentAmount) + 3m },
            accountDetails = new PaymentModelSavedCard.AccountDetails { paymentMethod = 2 },
            requestDetails = new PaymentModelSavedCard.RequestDetails { customerId = customerId },
            surchargeDetails = new PaymentModelSavedCard.SurchargeDetails { surchargeAmount = "3.00" },
            invoicesPaid = invoices.ToList()
        };
    }

    private static InvoiceDetails Invoice(string id, string number, decimal amount)
    {
        return new InvoiceDetails { invoiceID = id, invoiceNumber = number, paymentAmount = amount };
    }

    // The batch of the invoice (40) and the order (30) with a surcharge of 3, paid through ElsaVexPayApi or
    // DataBase, as a saved-card result or as a PaymentModel.
    private static string[] Batch(bool api, bool savedCard)
    {
        Jobs();
        PaymentModelSavedCard.Root card = Card("0", Invoice("1", "1001", 40m), Invoice("2", "1002", 30m));
        // In the model form, the same parts move into a PaymentModel whose transaction id and
        // amounts sit under gatewayResponse. In the saved-card form the model stays null, so the
        // card alone carries the data.
        PaymentModel model = savedCard ? null : new PaymentModel
        {
            gatewayResponse = new PaymentModel.GatewayResponse { transactionID = 777, amountDetails = card.amountDetails, accountDetails = card.accountDetails },
            requestDetails = card.requestDetails, surchargeDetails = card.surchargeDetails, invoicesPaid = card.invoicesPaid
        };
        return State("result " + (api ? new ElsaVexPayApi().ElsaVexPayInvoicePaid(model, card) : new DataBase().ElsaVexPayInvoicePaid(model, card)));
    }

    [Fact]
    public void ElsaVexPayBatch_PaysEachInvoice_WithOnePaymentApplied_AndTheSurchargeApart()
    {
        SiteHost host = SiteHost.Get();
        foreach (string[] state in new[] { host.Run(() => Batch(false, true)), host.Run(() => Batch(false, false)) })
        {
            // One payment of 70, the sum of the invoices, is written with the surcharge of 3 in
            // its own column. It is applied to 1001 and 1002, listed with spaces in Appliedto.
            // Only the invoice gets an audit row, and job 1002's empty note still gains a leading
            // line break.
            Assert.Equal(new[] {
                "result ",
                "job|1001|60|-40|" + Iso + "|Old note\r\nPayment $40.00 Credit Card " + Day,
                "job|1002|50|-50|" + Iso + "|\r\nPayment $30.00 Credit Card " + Day,
                "job|1003|70|0||",
                "pay|1|70|500|2|3|777|1001 1002 |2|3",
                "applied|1001|40",
                "applied|1002|30",
                "applied to 1",
                "audit|1|1001|-40|-40|3" }, state);
        }
        // ElsaVexPayApi writes the same payment; its notes break lines the platform's way.
        foreach (string[] state in new[] { host.Run(() => Batch(true, true)), host.Run(() => Batch(true, false)) })
        {
            Assert.Equal(new[] {
                "result ",
                "job|1001|60|-40|" + Iso + "|Old note" + Environment.NewLine + "Payment $40.00 Credit Card " + Day,
                "job|1002|50|-50|" + Iso + "|" + Environment.NewLine + "Payment $30.00 Credit Card " + Day,
                "job|1003|70|0||",
                "pay|1|70|500|2|3|777|1001 1002 |2|3",
                "applied|1001|40",
                "applied|1002|30",
                "applied to 1",
                "audit|1|1001|-40|-40|3" }, state);
        }
    }

    [Fact]
    public void ElsaVexPayBatch_OfOneOrder_IsAnOrderPaymentOfTheGivenCustomer()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs();
            // With customerId 600, the payment belongs to customer 600 rather than the job's
            // customer 500. It is written with PayGroup 1, as an order payment, and no audit row.
            return State("result " + new DataBase().ElsaVexPayInvoicePaid(null, Card("600", Invoice("2", "1002", 30m))));
        });

        Assert.Contains("result ", state);
        Assert.Contains("pay|1|30|600|1|3|777|1002|2|3", state);
        Assert.DoesNotContain(state, s => s.StartsWith("audit"));
    }

    [Fact]
    public void ElsaVexPayBatch_RefusesTheWholeBatch_ForAnUnknownJobAnOverpaymentAnEstimateOrABadNumber()
    {
        // The refusal set runs once through DataBase and once through the API class, each in its
        // own run.
        string[] db = SiteHost.Get().Run(() => Refusals(false)), api = SiteHost.Get().Run(() => Refusals(true));
        foreach (string[] state in new[] { db, api })
        {
            // The id in each message is the invoiceID of the refused entry, 99, 1 or 3, not its
            // invoice number.
            Assert.EndsWith("- Order in batch not found - payment not received, Job Id: 99 Amount: 10", state[0]);
            Assert.EndsWith("- The amount paid from ElsaVex Pay was greater then the Job balance. JobID: 1 Amount: 100.01", state[1]);
            Assert.EndsWith("- Order in batch not found - payment not received, Job Id: 3 Amount: 10", state[2]);
            // Each batch first paid 10 on 1001, yet every job is unchanged, so the whole batch was
            // refused.
            Assert.Equal(new[] { "job|1001|100|0||Old note", "job|1002|80|-20||", "job|1003|70|0||", "applied to " }, state.Skip(4));
        }
        // Only DataBase is given the number 10a2; the API run puts an empty string in that slot.
        Assert.EndsWith("- Job Number is invalid", db[3]);
    }

    // Each batch pays the invoice first, then a job that is refused.
    private static string[] Refusals(bool api)
    {
        Jobs();
        // Each batch pairs a valid payment of 10 on invoice 1001 with the refused entry, so the
        // refusal must also leave that first payment unwritten.
        Func<InvoiceDetails, string> pay = bad =>
        {
            PaymentModelSavedCard.Root card = Card("0", Invoice("1", "1001", 10m), bad);
            return api ? new ElsaVexPayApi().ElsaVexPayInvoicePaid(null, card) : new DataBase().ElsaVexPayInvoicePaid(null, card);
        };
        return State(pay(Invoice("99", "1099", 10m)), pay(Invoice("1", "1001", 100.01m)), pay(Invoice("3", "1003", 10m)),
            api ? "" : pay(Invoice("2", "10a2", 10m)));
    }

    [Fact]
    public void ElsaVexPayBatch_ThatFailsAfterPayingAJob_LeavesEveryJobAsItWas()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs();
            // Order 1002 comes first and can be paid, then an invoice with an empty number
            // follows. The API returns a database exception message, and every job must keep its
            // seeded values.
            return State(new ElsaVexPayApi().ElsaVexPayInvoicePaid(null, Card("0", Invoice("2", "1002", 30m), Invoice("1", "", 40m))));
        });

        Assert.Contains("EXCEPTION IN DATABASE", state[0]);
        Assert.Equal(new[] { "job|1001|100|0||Old note", "job|1002|80|-20||", "job|1003|70|0||", "applied to " }, state.Skip(1));
    }

    [Fact]
    public void ElsaVexPayInvoicePaid_WritesTheNextPayment_AndAppliesTheInvoiceToIt()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Jobs("INSERT INTO Payments (PayNo, Amount) VALUES (7, 5)");
            // The extra 1.25 is written to the Surcharge column, and the PayNo follows the seeded
            // 7.
            return State("result " + new ElsaVexPayApi().ElsaVexPayInvoicePaid("1001", "40.50", "TX-1", "0", "1.25"));
        });

        Assert.Contains("result ", state);
        Assert.Contains("pay|8|40.5|500|2|3|TX-1|1001|2|1.25", state);
        Assert.Contains("applied to 8", state);
    }
}
