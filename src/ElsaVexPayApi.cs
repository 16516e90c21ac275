/*
 * Records payments that a card gateway reports against jobs, updating job balances and notes and
 * adding Payments, PayApplied and AuditTrail rows. Two public entry points share the private
 * helpers: GetJobs looks up a job and AddPayment inserts the payment row. The batch overload
 * checks every invoice first and then writes everything inside one transaction on its own
 * connection. The single-invoice overload writes each statement directly, with no transaction.
 * Both return an empty string on success, or the logged error text on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Web;
using Newtonsoft.Json;


public class ElsaVexPayApi
{

    /// <summary>
    /// Source of the connection string and of whole-table reads; GetDataTable is never given conn
    /// or trans, so its reads run outside any pending transaction.
    /// </summary>
    private DataBase db = new DataBase();
    public ElsaVexPayApi()
    {
    }

    /// <summary>
    /// Returns the job rows that match jobId, optionally inside trans; callers pass SQL with two
    /// placeholders, and AND binds tighter than OR, so the query means (id matches AND JobType 3)
    /// OR (id matches AND JobType 0).
    /// </summary>
    private DataTable GetJobs(string query, string jobId, OleDbConnection conn, OleDbTransaction trans = null)
    {
        OleDbCommand cmdJobs = new OleDbCommand(query, conn);
        cmdJobs.Transaction = trans;
        // The same jobId is bound twice, once for each placeholder in the query; OleDb fills them
        // in the order the parameters are added, so the names need not match the SQL text.
        cmdJobs.Parameters.Add("@DbJobId1", OleDbType.LongVarChar).Value = jobId;
        cmdJobs.Parameters.Add("@DbJobId2", OleDbType.LongVarChar).Value = jobId;
        // A fresh table per call, so rows from one lookup never mix with another.
        DataTable dtJobs = new DataTable("dataset");
        OleDbDataAdapter adptrJobs = new OleDbDataAdapter(cmdJobs);
        adptrJobs.Fill(dtJobs);
        return dtJobs;
    }

    // A new row of Payments, saved on conn (and in trans, when one is pending).
    private void AddPayment(OleDbConnection conn, OleDbTransaction trans, DataSet dataset, int payNo, string date, object amount, string cusNo, int payGroup, int paidBy, string reference, string appliedTo, object surcharge)
    {
        // PaymentSource is always written as 2 for rows made here; PayNo is chosen by the caller,
        // so this method does not check it for duplicates.
        OleDbCommand cmdPayment = new OleDbCommand("INSERT INTO Payments ([PayNo], [Date], [Amount], [CusNo], [PayGroup], [PaidBy], [Reference], [Appliedto], [PaymentSource], [Surcharge]) VALUES (@DbPayNo, @DbDate, @DbAmount, @DbCusNo, @DbPayGroup, @DbPaidBy, @DbReference, @DbAppliedto, @DbPaymentSource, @DbSurcharge)", conn);
        cmdPayment.Transaction = trans;
        cmdPayment.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = payNo;
        cmdPayment.Parameters.Add("@DbDate", OleDbType.Date).Value = date;
        cmdPayment.Parameters.Add("@DbAmount", OleDbType.Currency).Value = amount;
        cmdPayment.Parameters.Add("@DbCusNo", OleDbType.Integer).Value = cusNo;
        cmdPayment.Parameters.Add("@DbPayGroup", OleDbType.Integer).Value = payGroup;
        cmdPayment.Parameters.Add("@DbPaidBy", OleDbType.Integer).Value = paidBy;
        cmdPayment.Parameters.Add("@DbReference", OleDbType.VarChar).Value = reference;
        cmdPayment.Parameters.Add("@DbAppliedto", OleDbType.LongVarChar).Value = appliedTo;
        cmdPayment.Parameters.Add("@DbPaymentSource", OleDbType.Integer).Value = 2;
        cmdPayment.Parameters.Add("@DbSurcharge", OleDbType.Currency).Value = surcharge;

        // Fill is used only to run the INSERT; it returns no rows, so the dataset gains nothing.
        OleDbDataAdapter adptrPayment = new OleDbDataAdapter(cmdPayment);
        adptrPayment.Fill(dataset, "dataset");
    }

    /// <summary>
    /// Applies one gateway payment across several invoices, taking amounts from either the direct
    /// payment model or, when that is null, the saved-card model.
    /// </summary>
    public string ElsaVexPayInvoicePaid(PaymentModel payment, PaymentModelSavedCard.Root saveCardPayment)
    {
        DataSet dataset = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
        String strError = "";

        // Filled on the first missing job, just before the method returns.
        List<String> failedIDs = new List<string>();

        decimal TotalPaidAmount;

        List<InvoiceDetails> StrInvoicesPaid = new List<InvoiceDetails>();

        string customerno;

        decimal surchargeamount = 0;

        String logNote = "";

        String StrTransactionID = "";

        // Stays 2 for a multi-invoice batch; only a single-invoice batch can switch it to 1.
        int PayGroup = 2;

        // Kept outside the try so the catch block can roll back whatever was written.
        OleDbTransaction trans = null;

        if (payment == null)
        {
            // An unparseable surcharge leaves surchargeamount at 0, so the whole approved total
            // counts as paid.
            Decimal.TryParse(saveCardPayment.surchargeDetails.surchargeAmount, out surchargeamount);
            // The surcharge is taken out of the recorded total; for example, approved 103.50 with
            // surcharge "3.50" gives 100.00, stored separately from its surcharge.
            TotalPaidAmount = saveCardPayment.amountDetails.approvedTotalAmount - surchargeamount;
            StrInvoicesPaid = saveCardPayment.invoicesPaid;
            customerno = saveCardPayment.requestDetails.customerId;

            if (saveCardPayment.transactionID != null) { StrTransactionID = saveCardPayment.transactionID.ToString(); }

            // Rounds to cents, so the total matches the Currency column.
            TotalPaidAmount = Decimal.Round(TotalPaidAmount, 2);
        }
        else
        {
            // Same derivation as the saved-card branch, but the approved amount and transaction id
            // come from the nested gateway response.
            Decimal.TryParse(payment.surchargeDetails.surchargeAmount, out surchargeamount);
            TotalPaidAmount = payment.gatewayResponse.amountDetails.approvedTotalAmount - surchargeamount;
            StrInvoicesPaid = payment.invoicesPaid;
            customerno = payment.requestDetails.customerId;
            if (payment.gatewayResponse.transactionID != null) { StrTransactionID = payment.gatewayResponse.transactionID.ToString(); }

            TotalPaidAmount = Decimal.Round(TotalPaidAmount, 2);
        }

        try
        {
            DataTable dtElsaVexPaySettings = db.GetDataTable("SELECT * FROM ElsaVexPay", "dataset");
            // The first settings row must exist; an empty ElsaVexPay table throws here and lands
            // in the catch block.
            DataRow drElsaVexPaySettings = dtElsaVexPaySettings.Rows[0];
            String PaymentTypes = "";

            string PaymentName = "";
            PaymentTypes = drElsaVexPaySettings["PaymentType"].ToString();
            
            string strPaymentName = "";
            DataTable dtPaymentTypes = db.GetDataTable("SELECT * FROM PaymentTypes", "dataset");
            // When several payment types share the number, the last match wins; with no match
            // strPaymentName stays empty in the notes.
            DataRow[] drPaymentTypes = dtPaymentTypes.Select("No = " + PaymentTypes);
            foreach (DataRow drt in drPaymentTypes)
            {
                strPaymentName = drt["Name"].ToString();
            }

            DataTable dtCustomerAlerts = db.GetDataTable("SELECT * FROM CustomerAlerts", "dataset");
            // Alert type 251 holds comma-separated switches; the last matching row's text is used.
            DataRow[] drCustomerAlerts = dtCustomerAlerts.Select("AlertType = 251");
            string strAlertText = "";
            foreach (DataRow drt in drCustomerAlerts)
            {
                strAlertText = drt["AlertText"].ToString();
            }
            string[] alertArray = strAlertText.Split(',');

            // A validation pass with nothing written yet, so any bad invoice rejects the whole
            // batch before the transaction starts.
            foreach (InvoiceDetails details in StrInvoicesPaid)
            {
                // The connection is still closed here; the data adapter opens and closes it for
                // the lookup.
                var od = GetJobs("SELECT * FROM Jobs WHERE JobID = @DbJobId AND JobType = 3 OR JobId = @DbJobId2 AND JobType = 0", details.invoiceID, conn);
                if (od.Rows.Count == 0)
                {
                    failedIDs.Add(details.invoiceID.ToString());
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Order in batch not found - payment not received, Job Id: " + details.invoiceID.ToString() + " Amount: " + details.paymentAmount.ToString();
                    Files.WriteErrorLog(strError, "ElsaVexPayWebhookLog");
                    return strError;
                }
                //Checking if payment is bigger than the Job balance.
                if (details.paymentAmount > (decimal)od.Rows[0]["Balance"])
                {
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- The amount paid from ElsaVex Pay was greater then the Job balance. JobID: " + details.invoiceID.ToString() + " Amount: " + details.paymentAmount.ToString();
                    Files.WriteErrorLog(strError, "ElsaVexPayWebhookLog");
                    return strError;
                }

                if ((byte)od.Rows[0]["JobType"] != Constants.HISTORY && (byte)od.Rows[0]["JobType"] != Constants.ORDER)
                {
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Amount paid from ElsaVex Pay did not target an Order. No amount applied";
                    Files.WriteErrorLog(strError, "ElsaVexPayWebhookLog");
                    return strError;
                }

                // Builds the Appliedto text as each invoice number followed by a space, e.g. "101
                // 102 ".
                PaymentName = PaymentName + details.invoiceNumber + " ";
            }

            //the jobs, audit trail and payment are saved together or not at all
            conn.Open();
            // Every UPDATE and INSERT below is enlisted in this transaction, so a throw anywhere
            // rolls back all of them.
            trans = conn.BeginTransaction();
            foreach (InvoiceDetails details in StrInvoicesPaid)
            {
                // Re-reads the job inside the transaction so the balance math uses the current
                // values.
                var dt = GetJobs("SELECT * FROM Jobs WHERE JobID = @DbJobId AND JobType = 3 OR JobId = @DbJobId2 AND JobType = 0", details.invoiceID, conn, trans);
                // Paid is stored as a negative number; with Paid -40 and a payment of 25 this
                // gives 65, saved below as "-65".
                decimal OldPaid = (new decimal(-1) * (decimal)dt.Rows[0]["Paid"]) + details.paymentAmount;
                // Example: balance 100 minus payment 25 leaves 75.
                decimal OldBalance = (decimal)dt.Rows[0]["Balance"] - details.paymentAmount;
                string CurrentInvoiceNote = dt.Rows[0]["InvoiceNote"].ToString();
                // Customer 31 or 0 is replaced by the job's own customer; once replaced it no
                // longer matches, so a batch keeps the customer of its first job.
                if (customerno == "31" || customerno == "0")
                {
                    customerno = dt.Rows[0]["CusNo"].ToString();
                }

                // Only a lone invoice decides the group: 1 for an order job, otherwise 2.
                if (StrInvoicesPaid.Count == 1)
                {
                    var JobType = (byte)dt.Rows[0]["JobType"];
                    PayGroup = JobType == Constants.ORDER ? 1 : 2;
                }

                // Switch 10 turns payment notes on; the length check keeps indexes 7 and 10 in
                // range.
                if (alertArray.Length > 10 && alertArray[10] == "1")
                {
                    logNote = string.Format("{0:0.00}", details.paymentAmount);
                    // Switch 7 picks placement: "0" appends the note after the existing text,
                    // anything else puts it first.
                    if (alertArray[7] == "0")
                    {
                        CurrentInvoiceNote = CurrentInvoiceNote + Environment.NewLine + "Payment $" + logNote + " " + strPaymentName + " " + DateTime.Now.ToString("MM/dd/yyyy");
                    }
                    else
                    {
                        CurrentInvoiceNote = "Payment $" + logNote + " " + strPaymentName + " " + DateTime.Now.ToString("MM/dd/yyyy") + Environment.NewLine + CurrentInvoiceNote;
                    }
                }
                //save to Jobs
                OleDbCommand cmdUpdate = new OleDbCommand("UPDATE Jobs\r\n                                                         SET [Balance] = @DbBalance,\r\n                                                             [Paid]    = @DbPaid,\r\n                                                         [DatePaid]    = @DbPaidDate,\r\n                                                         [InvoiceNote] = @DbInvoiceNote\r\n                                                    WHERE JobID = @DbJobId", conn);
                cmdUpdate.Transaction = trans;
                //Balance

                cmdUpdate.Parameters.Add("@DbBalance", OleDbType.Currency).Value = OldBalance;

                // The positive running total gets a leading minus sign to keep the stored sign
                // convention.
                cmdUpdate.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + OldPaid;

                cmdUpdate.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = DateTime.Now.ToString("MM/dd/yyyy");

                cmdUpdate.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = CurrentInvoiceNote;

                cmdUpdate.Parameters.Add("@DbJobId", OleDbType.LongVarChar).Value = details.invoiceID;

                OleDbDataAdapter adptrUpdate = new OleDbDataAdapter(cmdUpdate);
                adptrUpdate.Fill(dataset, "dataset");

                //save to Audit Trail
                if ((byte)dt.Rows[0]["JobType"] != Constants.ORDER)
                {
                    DataTable dtAuditTrail = new DataTable("dataset");
                    // Read with trans so rows written earlier in this batch count toward the next
                    // TransNo.
                    new OleDbDataAdapter(new OleDbCommand("SELECT * FROM AuditTrail", conn) { Transaction = trans }).Fill(dtAuditTrail);
                    int maxNo = 0;
                    foreach (DataRow drd in dtAuditTrail.Rows)
                    {
                        // Field<int> throws if TransNo is null, which rolls the batch back.
                        int transNo = drd.Field<int>("TransNo");
                        maxNo = Math.Max(maxNo, transNo);
                    }
                    // The next number is the highest plus one; an empty table gives 1.
                    maxNo += 1;


                    OleDbCommand cmdSave = new OleDbCommand("INSERT INTO AuditTrail ([TransNo], [TransDate], [JobNo], [Paid], [Balance], [JobType], [PropID]) VALUES(@DbTransNo, @DbTransDate, @DbJobNo, @DbPaid, @DbBalance, @DbJobTypes, @DbPropID)", conn);
                    cmdSave.Transaction = trans;

                    cmdSave.Parameters.Add("@DbTransNo", OleDbType.Integer).Value = maxNo;

                    cmdSave.Parameters.Add("@DbTransDate", OleDbType.Date).Value = DateTime.Now.ToString("MM/dd/yyyy");

                    // The invoice number must parse as an int, or the batch rolls back.
                    cmdSave.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(details.invoiceNumber);
                    // Paid and Balance both get the payment amount with a minus sign, so 25
                    // becomes -25.
                    cmdSave.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + details.paymentAmount;
                    cmdSave.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + details.paymentAmount;
                    cmdSave.Parameters.Add("@DbJobType", OleDbType.Integer).Value = Constants.HISTORY;
                    cmdSave.Parameters.Add("@DbPropID", OleDbType.Integer).Value = 0;

                    OleDbDataAdapter adptrSave = new OleDbDataAdapter(cmdSave);
                    adptrSave.Fill(dataset, "dataset");
                }
            }

            // These reads are not in trans; dtC is not used later in this method.
            DataTable dtD = db.GetDataTable("SELECT * FROM Payments", "dataset");
            DataTable dtC = db.GetDataTable("SELECT * FROM Customers", "dataset");
            DataTable dtPayTypes = db.GetDataTable("SELECT * FROM PaymentTypes", "dataset");
            // The number is quoted in this filter, unlike the earlier lookup, and drPayTypes[0]
            // throws if no type matches.
            DataRow[] drPayTypes = dtPayTypes.Select("No = '" + PaymentTypes + "'");

            byte PayMethodNo = (byte)drPayTypes[0]["No"];
            int MaxNo = 0;
            // Next PayNo is the highest plus one; for rows 5, 9 and 7 that is 10.
            foreach (DataRow drd in dtD.Rows)
            {
                int payNo = drd.Field<int>("PayNo");
                MaxNo = Math.Max(MaxNo, payNo);
            }
            MaxNo += 1;

            // A single invoice replaces the spaced list with the bare invoice number.
            if (StrInvoicesPaid.Count <= 1)
            {
                PaymentName = StrInvoicesPaid[0].invoiceNumber;
            }

            // One Payments row carries the whole batch total net of surcharge, with the surcharge
            // in its own column.
            AddPayment(conn, trans, dataset, MaxNo, DateTime.Now.ToString("MM/dd/yyyy"), TotalPaidAmount, customerno, PayGroup, PayMethodNo, StrTransactionID, PaymentName, surchargeamount);

            // Each invoice gets a PayApplied row tying its share to the new PayNo.
            foreach (InvoiceDetails details in StrInvoicesPaid)
            {
                OleDbCommand cmdPayApplied = new OleDbCommand("INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])VALUES (@DbPayNo, @DbJobNo, @DbAmount)", conn);
                cmdPayApplied.Transaction = trans;
                cmdPayApplied.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = MaxNo;
                cmdPayApplied.Parameters.Add("@DbJobNo", OleDbType.VarChar).Value = details.invoiceNumber;
                cmdPayApplied.Parameters.Add("@DbAmount", OleDbType.Currency).Value = details.paymentAmount;

                OleDbDataAdapter adptrPayApplied = new OleDbDataAdapter(cmdPayApplied);
                adptrPayApplied.Fill(dataset, "dataset");
            }
            // Everything becomes visible only here; an earlier return from a validation failure
            // leaves the connection unopened.
            trans.Commit();
            conn.Close();

        }
        catch (Exception ex)
        {
            if (trans != null)
            {
                // Undoes every job update and insert made so far in the batch.
                trans.Rollback();
            }
            conn.Close();
            strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE: " + ex.Message;
            Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
            return strError;
        }
        return "";
    }

    /// <summary>
    /// Applies one payment to one job, found by job number, from plain strings; each write commits
    /// as it runs.
    /// </summary>
    public string ElsaVexPayInvoicePaid(String StrInvoiceID, String StrAmountPaid, String StrTransactionID, String customerno, String StrSurcharge = "0.00")
    {
        DataSet dataset = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
        String strError = "";

        try
        {
            // Settings and payment name are resolved exactly as in the batch overload.
            DataTable dtElsaVexPaySettings = db.GetDataTable("SELECT * FROM ElsaVexPay", "dataset");
            DataRow drElsaVexPaySettings = dtElsaVexPaySettings.Rows[0];
            String PaymentTypes = "";

            PaymentTypes = drElsaVexPaySettings["PaymentType"].ToString();
            string PaymentSettings = "";
            string strPaymentName = "";
            DataTable dtPaymentTypes = db.GetDataTable("SELECT * FROM PaymentTypes", "dataset");
            DataRow[] drPaymentTypes = dtPaymentTypes.Select("No = " + PaymentTypes);
            foreach (DataRow drt in drPaymentTypes)
            {
                strPaymentName = drt["Name"].ToString();
            }

            string CustomerNo = "0";

            // Looks up by JobNo rather than JobID, with both placeholders getting StrInvoiceID.
            var dt = GetJobs("SELECT * FROM Jobs WHERE JobNo = @DbJobNo AND JobType = 3 OR JobNo = @DbJobNo2 AND JobType = 0", StrInvoiceID, conn);
            if (dt.Rows.Count == 0)
            {
                strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Order not found - payment not received, Order No: " + StrInvoiceID;
                Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
                return strError;
            }
            string JobNo = "0";
            string JobTypeText = "0";
            string PaidDate = " " + DateTime.Now.ToString("MM/dd/yyyy");
            string paidDateLog = " " + DateTime.Now.ToString("MM/dd/yyyy");
            int JobType = 0;

            DataTable dtCustomerAlerts = db.GetDataTable("SELECT * FROM CustomerAlerts", "dataset");
            DataRow[] drCustomerAlerts = dtCustomerAlerts.Select("AlertType = 251");
            string strAlertText = "";
            foreach (DataRow drt in drCustomerAlerts)
            {
                strAlertText = drt["AlertText"].ToString();
            }
            string[] alertArray = strAlertText.Split(',');

            decimal setPaidAmount = 0;
            decimal setBalanceAmount = 0;

            // Normally one row; if several match, each is updated, and the customer, job number
            // and type of the last row feed the payment insert.
            foreach (DataRow dr in dt.Rows)
            {
                // An unparseable amount leaves setPaidAmount at 0, but Decimal.Parse below then
                // throws into the catch block.
                Decimal.TryParse(StrAmountPaid, out setPaidAmount);
                string Balance = dr["Balance"].ToString();
                string Paid = dr["Paid"].ToString();
                // A zero balance or an overpayment is refused before any write.
                if (Decimal.Parse(Balance) == 0 || setPaidAmount > Decimal.Parse(Balance))
                {
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- The amount paid from ElsaVex Pay was greater then the Job balance.";
                    Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
                    return strError;
                }

                // Example: balance 100 and "25.00" paid leave 75; a stored Paid of -40 becomes 65,
                // saved as "-65".
                setBalanceAmount = Decimal.Parse(Balance) - Decimal.Parse(StrAmountPaid);
                setPaidAmount = (Decimal.Parse(Paid) * -1) + Decimal.Parse(StrAmountPaid);
                // Customer 31 or 0 falls back to the job's customer; any other value is used as
                // given.
                if (customerno == "31" || customerno == "0")
                {
                    CustomerNo = dr["CusNo"].ToString();
                }
                else
                {
                    CustomerNo = customerno;
                }
         
                JobNo = dr["JobNo"].ToString();
                string currentInvoiceNote = dr["InvoiceNote"].ToString();
                // Rejects the payment when neither the caller nor the job gives a usable customer.
                if (CustomerNo == null || CustomerNo == "" || CustomerNo == "0")
                {
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Customer ID is blank or 0";
                    Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
                    return strError;
                }

                JobTypeText = dr["JobType"].ToString();
                int.TryParse(JobTypeText, out JobType);
                // Only history and order jobs take payments.
                if (JobType != Constants.HISTORY && JobType != Constants.ORDER)
                {
                    strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Amount paid from ElsaVex Pay did not target an Order. No amount applied";
                    Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
                    return strError;
                }

                // Keyed by JobNo but limited to the two job types, matching the lookup above.
                OleDbCommand cmdUpdate = new OleDbCommand("UPDATE Jobs\r\n                                                         SET [Balance] = @DbBalance,\r\n                                                             [Paid]    = @DbPaid,\r\n                                                         [DatePaid]    = @DbPaidDate,\r\n                                                         [InvoiceNote] = @DbInvoiceNote\r\n                                                    WHERE JobNo = @DbJobNo AND (JobType = 3 OR JobType = 0)", conn);

                cmdUpdate.Parameters.Add("@DbBalance", OleDbType.Currency).Value = setBalanceAmount;

                cmdUpdate.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + setPaidAmount;

                cmdUpdate.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = PaidDate;
                // Same note switches as the batch overload: index 10 enables notes, index 7 picks
                // append ("0") or prepend.
                if (alertArray.Length > 10 && alertArray[10] == "1")
                {
                    if (alertArray[7] == "0")
                    {
                        decimal setDec;
                        Decimal.TryParse(StrAmountPaid, out setDec);
                        // Rounds to cents for the note, so "25.5" reads as 25.50.
                        setDec = Decimal.Round(setDec, 2);
                        currentInvoiceNote = currentInvoiceNote + Environment.NewLine + "Payment $" + setDec + " " + strPaymentName + " " + paidDateLog;

                    }
                    else
                    {
                        decimal setDec;
                        Decimal.TryParse(StrAmountPaid, out setDec);
                        setDec = Decimal.Round(setDec, 2);
                        currentInvoiceNote = "Payment $" + setDec + " " + strPaymentName + " " + paidDateLog + Environment.NewLine + currentInvoiceNote;
                    }
                    cmdUpdate.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = currentInvoiceNote;
                }
                else
                {
                    cmdUpdate.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = currentInvoiceNote;
                }
                // Added last so it binds to the WHERE placeholder after the four SET values.
                cmdUpdate.Parameters.Add("@DbJobNo", OleDbType.LongVarChar).Value = StrInvoiceID;

                OleDbDataAdapter adptrUpdate = new OleDbDataAdapter(cmdUpdate);
                adptrUpdate.Fill(dataset, "dataset");
            }

            DataTable dtD = db.GetDataTable("SELECT * FROM Payments", "dataset");
            DataTable dtC = db.GetDataTable("SELECT * FROM Customers", "dataset");
            DataTable dtPayTypes = db.GetDataTable("SELECT * FROM PaymentTypes", "dataset");
            // Finds the configured payment type; with no match PaymentSettings stays empty.
            DataRow[] drPayTypes = dtPayTypes.Select("No = '" + PaymentTypes + "'");
            foreach (DataRow drd in drPayTypes)
            {
                PaymentSettings = drd["No"].ToString();
            }

            int PayMethodNo;
            // A missing or non-numeric type leaves PayMethodNo at 0.
            int.TryParse(PaymentSettings, out PayMethodNo);
            int MaxNo = 0;
            // PayNo is derived as the highest existing number plus one, e.g. 9 becomes 10, and 1
            // for an empty table.
            foreach (DataRow drd in dtD.Rows)
            {
                int payNo = drd.Field<int>("PayNo");
                MaxNo = Math.Max(MaxNo, payNo);
            }
            MaxNo += 1;

            // The payment group is 1 for an order job and 2 otherwise; the amount and surcharge
            // pass through as strings for the Currency parameters.
            AddPayment(conn, null, dataset, MaxNo, PaidDate, StrAmountPaid, CustomerNo, JobType == Constants.ORDER ? 1 : 2, PayMethodNo, StrTransactionID, JobNo, StrSurcharge);

            OleDbCommand cmdPayApplied = new OleDbCommand("INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])VALUES (@DbPayNo, @DbJobNo, @DbAmount)", conn);
            cmdPayApplied.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = MaxNo;
            // JobNo must parse as an int here, unlike the string used for the update.
            cmdPayApplied.Parameters.Add("@DbJobNo", OleDbType.Integer).Value = int.Parse(JobNo);
            cmdPayApplied.Parameters.Add("@DbAmount", OleDbType.Currency).Value = StrAmountPaid;

            OleDbDataAdapter adptrPayApplied = new OleDbDataAdapter(cmdPayApplied);
            adptrPayApplied.Fill(dataset, "dataset");

            // Non-order jobs also get an audit entry with the next TransNo.
            if (JobType != Constants.ORDER)
            {
                DataTable dtAuditTrail = db.GetDataTable("SELECT * FROM AuditTrail", "dataset");
                int maxNo = 0;
                foreach (DataRow drd in dtAuditTrail.Rows)
                {
                    int transNo = drd.Field<int>("TransNo");
                    maxNo = Math.Max(maxNo, transNo);
                }
                // The highest TransNo plus one; an empty table gives 1.
                maxNo += 1;


                OleDbCommand cmdSave = new OleDbCommand("INSERT INTO AuditTrail ([TransNo], [TransDate], [JobNo], [Paid], [Balance], [JobType], [PropID]) VALUES(@DbTransNo, @DbTransDate, @DbJobNo, @DbPaid, @DbBalance, @DbJobTypes, @DbPropID)", conn);

                cmdSave.Parameters.Add("@DbTransNo", OleDbType.Integer).Value = maxNo;

                cmdSave.Parameters.Add("@DbTransDate", OleDbType.Date).Value = paidDateLog;

                cmdSave.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(JobNo);

                decimal setAmountPaid;
                Decimal.TryParse(StrAmountPaid, out setAmountPaid);

                // Paid and Balance both record the negated amount, so "25.00" becomes -25.00.
                cmdSave.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + setAmountPaid;

                cmdSave.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + setAmountPaid;

                cmdSave.Parameters.Add("@DbJobType", OleDbType.Integer).Value = Constants.HISTORY;
                cmdSave.Parameters.Add("@DbPropID", OleDbType.Integer).Value = 0;

                OleDbDataAdapter adptrSave = new OleDbDataAdapter(cmdSave);
                adptrSave.Fill(dataset, "dataset");

            }
        }
        catch (Exception ex)
        {
            // Writes already run before the exception stay in place, since this overload uses no
            // transaction.
            strError = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE: " + ex.Message;
            Files.WriteErrorLog(strError, "ElsavexPayWebhooklog");
            return strError;
        }
        return "";
    }
}


/// <summary>
/// Holds surcharge switches for card and ACH payments, a display name, and a rate type with a rate
/// for each kind.
/// </summary>
public class SurchargeDetailModel
{
    public bool surchargeEnabled { get; set; }

    public bool achSurchargeEnabled { get; set; }

    public String surchargeName { get; set; }

    public String surchargeRateType { get; set; }

    public decimal surchargeRate { get; set; }

    public String achSurchargeRateType { get; set; }

    public decimal achSurchargeRate { get; set; }
}
