/*
 * Data access for an OleDb database whose connection string is the configured
 * PlanDataConnectionString entry. Most methods build a SQL string, run it through RunSQL and
 * GetDataTable, and read single cells through the GetField helpers. Inserts go through
 * GetInsertString, which turns one DataTable row into a literal INSERT, and then ExecuteInsert,
 * which returns the new autonumber. PasteJob takes a number from GetNextJobNo, saves the copied
 * job, then copies its items with SaveNewItem. The payment methods read Jobs, CustomerAlerts and
 * PaymentTypes, then write job balances, a Payments row, PayApplied rows and, for non-orders, an
 * AuditTrail row.
 */
using System;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;


/// <summary>
/// The class has no fields, so an instance can be created wherever one is needed; the static key
/// checks at the end create their own.
/// </summary>
public class DataBase
{
    /// <summary>
    /// Every connection in the class takes its string from here, so this configured entry alone
    /// decides which database is used.
    /// </summary>
    public string GetConnectionString()
    {
        return Functions.ToText(ConfigurationManager.ConnectionStrings["PlanDataConnectionString"]);
    }
    /// <summary>
    /// Guarantees that a table comes back. When the SQL is empty, RunSQL returns a DataSet with no
    /// tables, and an empty table named after sDataSetName is added. Callers can then read
    /// Rows.Count without a null check.
    /// </summary>
    public DataTable GetDataTable(string sSQL, string sDataSetName = "dataset")
    {
        DataSet ds1 = RunSQL(sSQL, sDataSetName);
        if (ds1.Tables.Count == 0)
        {
            ds1.Tables.Add(new DataTable(sDataSetName));
        }
        return ds1.Tables[0];
    }
    /// <summary>
    /// Returns the first row only. A query that matches nothing makes Rows[0] throw, so callers
    /// must know that the row exists.
    /// </summary>
    public DataRow GetDataRow(string sSQL)
    {
        return GetDataTable(sSQL, "dataset").Rows[0];
    }
    /// <summary>
    /// An empty SQL string returns before any connection is opened, giving a DataSet with no
    /// tables.
    /// </summary>
    public DataSet RunSQL(string sSQL, string sDataSetName = "dataset")
    {
        DataSet ds1 = new DataSet(sDataSetName);
        if (sSQL == string.Empty)
        {
            return ds1;
        }

        // The using block disposes the connection even when Fill throws; exceptions aren't caught
        // here and reach the caller.
        using (OleDbConnection con1 = new OleDbConnection(GetConnectionString()))
        {
            con1.Open();

            OleDbCommand cmd1 = new OleDbCommand(sSQL, con1);
            OleDbDataAdapter da1 = new OleDbDataAdapter(cmd1);

            // Fill names the result table after sDataSetName, which is why GetDataTable can treat
            // Tables[0] as this result.
            da1.Fill(ds1, sDataSetName);
            con1.Close();
        }

        return ds1;
    }
    /// <summary>
    /// Opens and closes one connection as a probe. On failure it returns the connection string
    /// followed by an HTML span holding the exception text; on success it returns a fixed message.
    /// The payment methods call it first without looking at the result, so a failed probe doesn't
    /// stop them.
    /// </summary>
    public string TestConnection()
    {
        string dbstr = GetConnectionString();
        OleDbConnection con1 = new OleDbConnection(dbstr);
        string sPath = HttpContext.Current.Server.MapPath("~/App_Data\\PPlanData.mdb");
        try
        {
            con1.Open();
        }
        catch (Exception ex)
        {
            dbstr = dbstr + "<br/><span class='pp-danger'>Error: " + ex.Message + "</span>";
            return dbstr;
        }
        con1.Close();
        return "Database Connected";

    }
    /// <summary>
    /// Selecting rows where the key column is Null gives the table's column layout with no rows for
    /// a key that is filled on every row. The table is then passed to Functions.InitTable before
    /// callers fill it and save it through AddNew.
    /// </summary>
    public DataTable GetEmptyTable(string sTable, string sPrimary)
    {
        DataTable tbl = GetDataTable("SELECT * FROM " + sTable + " WHERE " + sPrimary + " is Null");
        Functions.InitTable(tbl);
        return tbl;
    }
    /// <summary>
    /// Uses two numbering schemes. Web types take one more than the highest JobNo already stored
    /// for that type, and nothing is written. Other types keep a counter as text in the Name column
    /// of the JobTypes row whose JobType is the job type plus 10. That counter is read, incremented
    /// and written back, so each call uses up a number. Example: if that row's Name holds 1500, the
    /// call returns 1501 and stores 1501 for the next caller.
    /// </summary>
    public int GetNextJobNo(int JobType)
    {
        int NextNo = 0;
        if (JobType >= Constants.WEBORDER)   // 4 = WEB ORDER & 5 = WEB QUOTE
        {
            // Any type above the web-quote constant is folded into the web-order numbering.
            if (JobType > Constants.WEBQUOTE)
                JobType = Constants.WEBORDER;
            string SQL = string.Format("SELECT Max(JobNo) FROM Jobs WHERE JobType = {0}", JobType);
            string cur_data = GetFieldT(SQL);
            NextNo = 1 + Functions.ToInt(cur_data);
        }
        else
        {
            // History jobs draw from the order counter, so orders and history jobs share one
            // sequence of numbers.
            if (JobType == Constants.HISTORY)
                JobType = Constants.ORDER;   // 3 = INVOICE uses 0 FOR ORDERS
            // JobType + 10 selects the counter row; for example, type 1 reads the row whose
            // JobType is 11.
            string SQL = string.Format("SELECT [Name] FROM JobTypes WHERE JobTypes.JobType = {0}", JobType + 10);
            string cur_data = GetFieldT(SQL);
            NextNo = 1 + Functions.ToInt(cur_data);
            // The write-back must follow the read; without it, the next call would hand out the
            // same number.
            SQL = string.Format("UPDATE JobTypes SET [JobTypes].[Name]={0} WHERE JobTypes.JobType = {1}", NextNo, JobType + 10);
            ExecuteUpdate(SQL);
        }
        return NextNo;
    }
    /// <summary>
    /// Loads one row through a named query from GetSqlByID and returns one named column of it as
    /// text via Functions.GetCellT.
    /// </summary>
    public string GetFieldT(string sDataSetName, string sFieldName, int nID)
    {
        DataTable tbl = GetDataByID(sDataSetName, nID);
        return Functions.GetCellT(tbl, sFieldName);
    }
    /// <summary>
    /// Returns the first column of the first row as text. GetFieldD and GetFieldI convert this
    /// string, so every scalar lookup in the class passes through here.
    /// </summary>
    public string GetFieldT(string sSQL)
    {
        DataTable tbl = GetDataTable(sSQL);
        return Functions.GetCellT(tbl, 0, 0);
    }
    public decimal GetFieldD(string sSQL)
    {
        return Functions.ToDec(GetFieldT(sSQL));
    }
    public int GetFieldI(string sSQL)
    {
        return Functions.ToInt(GetFieldT(sSQL));
    }
    /// <summary>
    /// Appends sData as a quoted SQL string literal, doubling any single quote. Example: sSQL
    /// ending in Name= with sData O'Hara becomes Name='O''Hara'. Null or empty sData returns 0
    /// without running a query.
    /// </summary>
    public int GetFieldI2(string sSQL, string sData)
    {
        if (!string.IsNullOrEmpty(sData))
        {
            return GetFieldI(sSQL + "'" + sData.Replace("'", "''") + "'");
        }
        return 0;
    }
    /// <summary>
    /// Appends the number without quotes. An nData of 0 returns 0 without querying, so a zero key
    /// can't be looked up this way.
    /// </summary>
    public int GetFieldI3(string sSQL, int nData)
    {
        if (nData != 0)
        {
            return GetFieldI(sSQL + nData.ToString());
        }
        return 0;
    }
    /// <summary>
    /// Creates a customer only when nCusNo isn't already present, using customer 10's row as a
    /// template. That row is loaded, its CusNo, Name, WebAccess and CusStatus are overwritten, and
    /// the whole row is inserted. Returns nCusNo when the customer already exists or was inserted,
    /// and 0 when the insert reports nothing.
    /// </summary>
    public int AddCustomer(int nCusNo, string sName)
    {
        DataTable dtCus = GetDataTable("SELECT * FROM Customers WHERE CusNo = " + nCusNo.ToString());
        if (dtCus.Rows.Count == 0)
        {
            // Customer 10 must exist, because Rows[0] throws otherwise; every other column of the
            // new customer is copied from that row.
            dtCus = GetDataTable("SELECT * FROM Customers WHERE CusNo = 10");
            DataRow rCus = dtCus.Rows[0];
            rCus["CusNo"] = nCusNo;
            rCus["Name"] = sName;
            rCus["WebAccess"] = 1;
            rCus["CusStatus"] = 2; // cusStatus 2 = Active
            // An empty primary-key name means no integer column is skipped, so the explicit CusNo
            // is written into the INSERT.
            string cmd = GetInsertString(dtCus, "Customers", "", 0);
            // For Customers inserts, ExecuteInsert returns the affected-row count instead of an
            // identity. Any success is therefore nonzero, and 0 means the insert failed or
            // affected nothing.
            if (ExecuteInsert(cmd) == 0)
            {
                return 0;
            }
        }
        return nCusNo;
    }
    /// <summary>
    /// Assigns the next JobLinkID, one more than the current maximum over all jobs, to the job with
    /// the given JobID. The scalar is cast straight to int, so Jobs must hold at least one non-null
    /// JobLinkID.
    /// </summary>
    public int GetJobLinkID(int JobID)
    {
        TestConnection();
        int JobLinkID = 0;
        OleDbConnection conn = new OleDbConnection(GetConnectionString());
        OleDbCommand cmd = new OleDbCommand("SELECT MAX (JobLinkID) FROM Jobs", conn);
        conn.Open();
        JobLinkID  = (int)cmd.ExecuteScalar();
        JobLinkID += 1;

        DataSet ds = new DataSet("dataset");

        // The whole Jobs table is loaded and then filtered in memory, with the DataTable filter
        // converting the quoted literal for the JobID comparison. The UPDATE runs once per
        // matching row and keys on JobID alone.
        DataTable ds2 = GetDataTable("SELECT * FROM Jobs");
        DataRow[] dr = ds2.Select("JobID = '" + JobID + "'");
        foreach (DataRow rr in dr)
        {
            OleDbCommand cmd2 = new OleDbCommand(@"UPDATE Jobs
                                                         SET [JobLinkID] = @DbJobLinkID
                                                    WHERE JobID   = @DbJobID", conn);

            cmd2.Parameters.Add("@DbJobLinkID", OleDbType.Integer).Value = JobLinkID;
            cmd2.Parameters.Add("@DbJobID", OleDbType.Integer).Value = JobID;

            OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
            // Fill is used to execute the UPDATE: the write happens when the command runs, and no
            // rows come back.
            da2.Fill(ds, "dataset");
        }
        conn.Close();

        return JobLinkID;
    }
    /// <summary>
    /// Applies a PayPal payment to the jobs whose ExternalInvoiceID matches. It lowers Balance,
    /// raises Paid, stamps DatePaid and can add a note line. It then inserts a Payments row and a
    /// PayApplied row linked by a newly computed PayNo, plus an AuditTrail row when the job isn't
    /// an order. Failures are written to the PayPal log instead of being thrown, and nothing is
    /// returned to the caller.
    /// </summary>
    public void PaypalInvoicePaid(string StrInvoiceID, string StrAmountPaid, string StrWebhookID)
    {
        TestConnection();
        DataSet ds = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(GetConnectionString());

        try
        {
            DataTable ds2 = GetDataTable("SELECT * FROM Jobs");

            // With no matching job, the method logs and returns before any write.
            DataRow[] dr = ds2.Select("ExternalInvoiceID = '" + StrInvoiceID + "'");
            if (dr.Length == 0)
            {
                Files.WritePayPalLog("Invoice not found - payment not applied, InvoiceID: " + StrInvoiceID);
                return;
            }

            string StrCusNo   = "0";
            string StrJobNo   = "0";
            string StrNote    = "0";
            // The leading space lets the date follow the word PayPal directly in the note. The
            // same string is also bound to the Date parameters, where the provider converts it.
            string todaysDate = " " + DateTime.Now.ToString("MM/dd/yyyy");
            string strJobType = "0";
            int intJobType    = 0;

            // The last CustomerAlerts row with AlertType 251 wins; its AlertText is a comma list
            // whose fields 7 and 10 control the note below. With no such row, Custom stays empty
            // and Split gives one element, so the Length > 10 test leaves the note unchanged.
            DataTable ds3 = GetDataTable("SELECT * FROM CustomerAlerts");  // Option to put payment in Customer notes field
            DataRow[] dr3 = ds3.Select("AlertType = 251");
            string Custom = "";
            foreach (DataRow ddr3 in dr3)
            {
                Custom = ddr3["AlertText"].ToString();
            }
            string[] CustomText = Custom.Split(',');

            decimal AmountPaid = 0;
            foreach (DataRow rr in dr)
            {
                // StrAmountPaid must parse as a decimal; a malformed amount throws into the catch
                // and is only logged.
                AmountPaid = decimal.Parse(StrAmountPaid);

                string ptCurBal = rr["Balance"].ToString();
                string ptCurPaid = rr["Paid"].ToString();

                // Example: Balance 100, Paid stored as -20 and a payment of 30 give a new balance
                // of 70. ptNewPaid is 20 + 30 = 50, which is written back as the text -50 so that
                // Paid stays negative.
                decimal ptNewBal = decimal.Parse(ptCurBal) - decimal.Parse(StrAmountPaid);
                decimal ptNewPaid = decimal.Parse(ptCurPaid) * -1 + decimal.Parse(StrAmountPaid);

                StrCusNo  = rr["CusNo"].ToString();
                StrJobNo  = rr["JobNo"].ToString();
                StrNote   = rr["InvoiceNote"].ToString();
                strJobType = rr["JobType"].ToString();
                Int32.TryParse(strJobType, out intJobType);
                                
                // The UPDATE keys on ExternalInvoiceID, so every job sharing that ID receives the
                // values computed from the current row.
                OleDbCommand cmd2 = new OleDbCommand(@"UPDATE Jobs
                                                         SET [Balance] = @DbBalance,
                                                             [Paid]    = @DbPaid,
                                                         [DatePaid]    = @DbPaidDate,
                                                         [InvoiceNote] = @DbInvoiceNote
                                                    WHERE ExternalInvoiceID = @DbExternalInvoiceID", conn);

                // OleDb binds these parameters by position, not by name, so the Add calls must
                // stay in the order of the placeholders in the SQL.
                cmd2.Parameters.Add("@DbBalance", OleDbType.Currency).Value = ptNewBal;
                cmd2.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + ptNewPaid;
                cmd2.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = todaysDate;
                // When alert field 10 is 1, the payment line goes into InvoiceNote. If field 7 is
                // 0 the line is appended after the existing note; any other value puts it first.
                // Otherwise the note is written back unchanged.
                if(CustomText.Length > 10 && CustomText[10] == "1")
                {
                    if (CustomText[7] == "0")
                    {
                        StrNote = StrNote + "\r\nPayment $" + StrAmountPaid + " PayPal" + todaysDate;
                    }
                    else
                    {
                        StrNote = "Payment $" + StrAmountPaid + " PayPal" + todaysDate + "\r\n" + StrNote;
                    }
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = StrNote;
                }
                else
                {
                    //Skip writing the note to the CustomerNote field
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = StrNote;
                }
                cmd2.Parameters.Add("@DbExternalInvoiceID", OleDbType.LongVarChar).Value = StrInvoiceID;

                OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
                da2.Fill(ds, "dataset");
            }

            // Payments, Customers and Paypal are each read in full. The first Paypal row supplies
            // the configured PaymentType, so that table must have a row or Rows[0] throws into the
            // catch.
            DataTable ds4    = GetDataTable("SELECT * FROM Payments");
            DataTable ds5    = GetDataTable("SELECT * FROM Customers");
            DataTable ds6    = GetDataTable("SELECT * FROM Paypal");
            DataRow rowPay   = ds6.Rows[0];
            string paytype   = "";
            string thepaybit = "";            // PayNo for Paypal
            int PaywithPP    = 0;
            paytype          = rowPay["PaymentType"].ToString();
            DataTable paytbl = GetDataTable("SELECT * FROM PaymentTypes");
            // The filter confirms that the type exists in PaymentTypes. If it doesn't, thepaybit
            // stays empty and TryParse leaves PaidBy at 0.
            DataRow[] drp    = paytbl.Select("No = '" + paytype + "'");
            foreach (DataRow rp in drp)
            {
                thepaybit    = rp["No"].ToString();
            }
            Int32.TryParse(thepaybit, out PaywithPP);

            // PayNo is one more than the largest existing value, found by scanning every Payments
            // row, so an empty table gives 1. The same number is reused for PayApplied so that the
            // two rows link.
            int intMax       = 0;
            foreach (System.Data.DataRow r in ds4.Rows)
            {
                int val      = r.Field<int>("PayNo");
                intMax       = Math.Max(intMax, val);
            }
            intMax          += 1;

            OleDbCommand cmd3 = new OleDbCommand(@"INSERT INTO Payments ([PayNo], [Date], [Amount], [CusNo], [PayGroup], [PaidBy], [Reference], [Appliedto], [PostingNo])
                                                   VALUES(@DbPayNo, @DbDate, @DbAmount, @DbCusNo, @DbPayGroup, @DbPaidBy, @DbReference, @DbAppliedto, @DbPostingNo)", conn);

            cmd3.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = intMax;
            cmd3.Parameters.Add("@DbDate", OleDbType.Date).Value = todaysDate;
            cmd3.Parameters.Add("@DbAmount", OleDbType.Currency).Value = StrAmountPaid;
            // CusNo and JobNo come from the last matched job row.
            cmd3.Parameters.Add("@DbCusNo", OleDbType.Integer).Value = StrCusNo;
            // Orders are recorded under PayGroup 1 and every other type under 2.
            if (intJobType == Constants.ORDER)
                cmd3.Parameters.Add("@DbPayGroup", OleDbType.Integer).Value = 1;  // 0 = Order
            else
                cmd3.Parameters.Add("@DbPayGroup", OleDbType.Integer).Value = 2;  // INVOICE ["3"]
            cmd3.Parameters.Add("@DbPaidBy", OleDbType.Integer).Value = PaywithPP;
            cmd3.Parameters.AddWithValue("@DbReference", OleDbType.VarChar).Value = StrWebhookID;
            cmd3.Parameters.AddWithValue("@DbAppliedto", OleDbType.LongVarChar).Value = StrJobNo;
            // This entry fills the PostingNo position; its name differs from the SQL placeholder,
            // but binding is by position.
            cmd3.Parameters.AddWithValue("@DbRPostingNo", OleDbType.Empty);

            OleDbDataAdapter da3 = new OleDbDataAdapter(cmd3);
            da3.Fill(ds, "dataset");

            OleDbCommand cmd4 = new OleDbCommand(@"INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])
                                                       VALUES(@DbPayNo, @DbJobNo, @DbAmount)", conn);

            cmd4.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = intMax;
            // The JobNo text is parsed to int here, so a non-numeric JobNo throws into the catch
            // after the Payments row has already been written.
            cmd4.Parameters.Add("@DbJobNo", OleDbType.Integer).Value = int.Parse(StrJobNo);
            cmd4.Parameters.Add("@DbAmount", OleDbType.Currency).Value = StrAmountPaid;

            OleDbDataAdapter da4 = new OleDbDataAdapter(cmd4);
            da4.Fill(ds, "dataset");

            //write an AuditTrail if not an order
            
            if (intJobType != Constants.ORDER)
            {
                // TransNo is computed the same way as PayNo: one more than the current maximum.
                DataTable AuditTrail = GetDataTable("SELECT * FROM AuditTrail");
                int auditMax = 0;
                foreach (DataRow rt in AuditTrail.Rows)
                {
                    int val = rt.Field<int>("TransNo");
                    auditMax = Math.Max(auditMax, val);
                }
                auditMax += 1;

                OleDbCommand auditcmd = new OleDbCommand(@"INSERT INTO AuditTrail ([TransNo], [TransDate], [JobNo], [Paid], [Balance]) VALUES(@DbTransNo, @DbTransDate, @DbJobNo, @DbPaid, @DbBalance)", conn);
                auditcmd.Parameters.Add("@DbTransNo", OleDbType.Integer).Value = auditMax;
                auditcmd.Parameters.Add("@DbTransDate", OleDbType.Date).Value = todaysDate;
                auditcmd.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(StrJobNo);
                // Paid and Balance both carry the negated payment; for example, a payment of 30
                // records -30 in each.
                auditcmd.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + AmountPaid;
                auditcmd.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + AmountPaid;

                OleDbDataAdapter auditda = new OleDbDataAdapter(auditcmd);
                auditda.Fill(ds, "dataset");
            }
        }
        catch (Exception ex)
        {
            // Any exception ends up here, and writes made before it are not rolled back.
            Files.WritePayPalLog("EXCEPTION IN DATABASE: " + ex.Message);
        }
    }
    /// <summary>
    /// Handles a payment from the card gateway that covers one or more jobs. The data comes from a
    /// live payment or, when payment is null, from a saved-card payment. Every listed job is
    /// validated first; then each job is updated, one Payments row is inserted for the whole amount
    /// with retries, and one PayApplied row is added per job. Returns an empty string on success,
    /// otherwise a timestamped message that is also written to the webhook log.
    /// </summary>
    public string ElsaVexPayInvoicePaid(PaymentModel payment, PaymentModelSavedCard.Root saveCardPayment)
    {
        TestConnection();
        DataSet ds = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(GetConnectionString());
        string strResult = "";
        List<string> jobIds = new List<string>();
        decimal StrAmountPaid;
        List<InvoiceDetails> ListOfIds = new List<InvoiceDetails>();

        string StrCustomerNo;
        long StrTransactionID;
        decimal surcharge = 0;
        int paymentMethod = 0;

        // The recorded amount is the approved total minus the surcharge; for example, 103.00
        // approved with a 3.00 surcharge stores 100.00. An unparsable surcharge counts as 0, and
        // saveCardPayment must be non-null when payment is null.
        if (payment == null)
        {
            decimal.TryParse(saveCardPayment.surchargeDetails.surchargeAmount, out surcharge);
            StrAmountPaid = saveCardPayment.amountDetails.approvedTotalAmount - surcharge;
            ListOfIds = saveCardPayment.invoicesPaid;
            StrCustomerNo = saveCardPayment.requestDetails.customerId;
            StrTransactionID = saveCardPayment.transactionID;
            paymentMethod = saveCardPayment.accountDetails.paymentMethod;
        }
        else
        {
            decimal.TryParse(payment.surchargeDetails.surchargeAmount, out surcharge);
            StrAmountPaid = payment.gatewayResponse.amountDetails.approvedTotalAmount - surcharge;
            ListOfIds = payment.invoicesPaid;
            StrCustomerNo = payment.requestDetails.customerId;
            StrTransactionID = payment.gatewayResponse.transactionID;
            paymentMethod = payment.gatewayResponse.accountDetails.paymentMethod;
        }

        try
        {
            // The first ElsaVexPay row holds the configured PaymentType; an empty table makes
            // Rows[0] throw into the catch.
            DataTable dtElsaVex = GetDataTable("SELECT * FROM ElsaVexPay");
            DataRow rowElsaVex = dtElsaVex.Rows[0];

            string strPaymentType = "";
            string paidByName = "";
            int intPaidBit = 0;
            int paymentGroup = 2;
            strPaymentType = rowElsaVex["PaymentType"].ToString();

            DataTable paymentTypeTable = GetDataTable("SELECT * FROM PaymentTypes");
            // strPaymentType is inserted without quotes, so this filter needs a numeric
            // PaymentType. The last matching row's Name becomes the label in the note lines.
            DataRow[] paymentTypeRows = paymentTypeTable.Select("No = " + strPaymentType);
            foreach (DataRow paymentTypeNameRow in paymentTypeRows)
            {
                paidByName = paymentTypeNameRow["Name"].ToString();
            }

            DataTable customerAlerts = GetDataTable("SELECT * FROM CustomerAlerts");  // Option to put payment in Customer notes field
            DataRow[] customerAlertRows = customerAlerts.Select("AlertType = 251");
            string Custom = "";
            foreach (DataRow customerAlertRow in customerAlertRows)
            {
                Custom = customerAlertRow["AlertText"].ToString();
            }
            string[] CustomText = Custom.Split(',');

            string jobList = "";
            // This first pass only checks. It returns on the first failing job, before any write,
            // so no job is updated unless every job in the batch passes these checks.
            foreach (InvoiceDetails invoiceIds in ListOfIds)
            {
                // The digits-only test screens the ID before it is pasted into SQL; any other
                // value gives an empty table and the not-found branch. In the WHERE clause AND
                // binds tighter than OR, so it reads as (JobID and type 3) or (JobID and type 0).
                DataTable jobsTable = Regex.IsMatch(invoiceIds.invoiceID ?? "", @"^\d+$")
                    ? GetDataTable("SELECT * FROM Jobs WHERE JobID = " + invoiceIds.invoiceID + " AND JobType = 3 OR JobId = " + invoiceIds.invoiceID + " AND JobType = 0")
                    : new DataTable();

                if (jobsTable.Rows.Count == 0)
                {
                    jobIds.Add(invoiceIds.invoiceID.ToString());
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Order in batch not found - payment not received, Job Id: " + invoiceIds.invoiceID.ToString() + " Amount: " + invoiceIds.paymentAmount.ToString();
                    Files.WriteErrorLog(strResult, "ElsaVexPayWebhookLog");

                    return strResult;
                }
                else if(invoiceIds.paymentAmount > (decimal)jobsTable.Rows[0]["Balance"])
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- The amount paid from ElsaVex Pay was greater then the Job balance. JobID: " + invoiceIds.invoiceID + " Amount: " + invoiceIds.paymentAmount.ToString();
                    Files.WriteErrorLog(strResult, "ElsaVexPayWebhookLog");
                    return strResult;
                }
                else if(Regex.IsMatch(invoiceIds.invoiceNumber, @"\D"))
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Job Number is invalid";
                    Files.WriteErrorLog(strResult, "ElsaVexPayWebhookLog");
                    return strResult;
                }
                else if ((byte)jobsTable.Rows[0]["JobType"] != Constants.HISTORY && (byte)jobsTable.Rows[0]["JobType"] != Constants.ORDER)
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Amount paid from ElsaVex Pay did not target an Order. No amount applied";
                    Files.WriteErrorLog(strResult, "ElsaVexPayWebhookLog");
                    return strResult;
                }

                // jobList collects the numbers separated by spaces, for example 101 102 with a
                // trailing space, and becomes Appliedto for payments that cover several jobs.
                jobList += invoiceIds.invoiceNumber + " ";                
            }

            foreach(InvoiceDetails ids in ListOfIds)
            {
                DataTable jobsTable = GetDataTable("SELECT * FROM Jobs WHERE JobID = " + ids.invoiceID + " AND JobType = 3 OR JobId = " + ids.invoiceID + " AND JobType = 0");
                decimal ptNewPaid = new decimal(-1) * (decimal)jobsTable.Rows[0]["Paid"] + ids.paymentAmount;
                decimal ptNewBal = (decimal)jobsTable.Rows[0]["Balance"] - ids.paymentAmount;                
                string jobNote = jobsTable.Rows[0]["InvoiceNote"].ToString();

                // A customer number of 31 or 0 is replaced by the job's own CusNo. Once replaced,
                // later jobs in the batch keep the first job's value.
                if (StrCustomerNo == "31" || StrCustomerNo == "0")
                {
                    StrCustomerNo = jobsTable.Rows[0]["CusNo"].ToString();
                }

                // PayGroup follows the job type only when a single job is paid; a batch of several
                // keeps the initial value of 2.
                if (ListOfIds.Count == 1)
                {
                    if ((byte)jobsTable.Rows[0]["JobType"] == Constants.ORDER)
                    {
                        paymentGroup = 1;
                    }
                    else
                    {
                        paymentGroup = 2;
                    }
                }
                if (CustomText.Length > 10 && CustomText[10] == "1")
                {
                    // The amount is formatted with two decimals, so 25 becomes 25.00, and the
                    // PaymentTypes name supplies the label.
                    string strPP = string.Format("{0:0.00}", ids.paymentAmount);
                    if (CustomText[7] == "0")
                    {
                        jobNote = jobNote + "\r\nPayment $" + strPP + " " + paidByName + " " + DateTime.Now.ToString("MM/dd/yyyy");
                    }
                    else
                    {
                        jobNote = "Payment $" + strPP + " " + paidByName + " " + DateTime.Now.ToString("MM/dd/yyyy") + "\r\n" + jobNote;
                    }
                }

                OleDbCommand cmd2 = new OleDbCommand(@"UPDATE Jobs
                                                         SET [Balance] = @DbBalance,
                                                             [Paid]    = @DbPaid,
                                                         [DatePaid]    = @DbPaidDate,
                                                         [InvoiceNote] = @DbInvoiceNote
                                                    WHERE JobID = @DbJobId", conn);

                // This uses the same arithmetic as the PayPal path: the new Paid is the stored
                // Paid negated plus this job's amount, and it is written with a leading minus.
                cmd2.Parameters.Add("@DbBalance", OleDbType.Currency).Value = ptNewBal;
                cmd2.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + ptNewPaid;
                cmd2.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = DateTime.Now.ToString("MM/dd/yyyy");
                cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = jobNote;
                cmd2.Parameters.Add("@DbJobId", OleDbType.LongVarChar).Value = ids.invoiceID;

                OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
                da2.Fill(ds, "dataset");

                // Non-orders get an AuditTrail row; unlike the PayPal path, this insert supplies
                // no TransNo. JobNo comes from invoiceNumber, which the first pass checked to be
                // all digits.
                if((byte)jobsTable.Rows[0]["JobType"] != Constants.ORDER)
                {
                    OleDbCommand auditCommand = new OleDbCommand(@"INSERT INTO AuditTrail ([TransDate], [JobNo], [Paid], [Balance], [JobType], [PropID]) VALUES(@DbTransDate, @DbJobNo, @DbPaid, @DbBalance, @DbJobTypes, @DbPropID)", conn);
                    auditCommand.Parameters.Add("@DbTransDate", OleDbType.Date).Value = DateTime.Now.ToString("MM/dd/yyyy");
                    auditCommand.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(ids.invoiceNumber);
                    auditCommand.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + ids.paymentAmount;
                    auditCommand.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + ids.paymentAmount;
                    // Binding is by position, so this fills the JobType slot even though the
                    // placeholder's name differs.
                    auditCommand.Parameters.Add("@DbJobType", OleDbType.Integer).Value = Constants.HISTORY;
                    auditCommand.Parameters.Add("@DbPropID", OleDbType.Integer).Value = 0;

                    OleDbDataAdapter auditda = new OleDbDataAdapter(auditCommand);
                    auditda.Fill(ds, "dataset");
                }
            }

            DataTable paymentsTable = GetDataTable("SELECT * FROM Payments");
            DataTable customerTable = GetDataTable("SELECT * FROM Customers");
            DataTable paymentTypes = GetDataTable("SELECT * FROM PaymentTypes");
            // The payment type must exist in PaymentTypes and its No column must be a byte;
            // otherwise the indexing or the cast throws into the catch.
            DataRow[] paymentTypeRow = paymentTypes.Select("No = '" + strPaymentType + "'");
            intPaidBit = (byte)paymentTypeRow[0]["No"];  // Get the FIRST (ONLY) item of the array
            int intMax = 0;            
            foreach (System.Data.DataRow row in paymentsTable.Rows)
            {
                int val = row.Field<int>("PayNo");
                intMax = Math.Max(intMax, val);
            }

            int numberOfRetries = 1;
            bool addPayment = false;
            string jobque = "";

            // Appliedto receives the space-separated list for a batch and the single invoice
            // number otherwise.
            if (ListOfIds.Count > 1)
            {
                jobque = jobList;
            }
            else
            {
                jobque = ListOfIds[0].invoiceNumber;
            }
            // Makes up to four attempts, and intMax += numberOfRetries moves the candidate PayNo
            // further each time. With a maximum of 50, the attempts use 51, 53, 56 and 60. Because
            // the addition updates intMax itself, after the loop it holds the PayNo of the last
            // attempt, which the PayApplied rows below reuse.
            while(numberOfRetries < 5 && !addPayment)
            {
                addPayment = AddPayment(intMax += numberOfRetries, DateTime.Now.ToString("MM/dd/yyyy"), StrAmountPaid.ToString(), StrCustomerNo, paymentGroup, intPaidBit, StrTransactionID.ToString(), jobque, surcharge.ToString(), Functions.GetCardType(paymentMethod));
                numberOfRetries++;
            }
            // If every attempt failed, the job updates already made stay in place and no
            // PayApplied rows are written.
            if (!addPayment)
            {
                strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Payment not recorded, Order No: " + jobque;
                Files.WriteErrorLog(strResult, "ElsaVexPayWebhookLog");
                return strResult;
            }
            

            // Writes one PayApplied row per job, each with that job's own amount and the shared
            // PayNo.
            foreach(InvoiceDetails ids in ListOfIds)
            {
                OleDbCommand cmd4 = new OleDbCommand(@"INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])
                                                       VALUES(@DbPayNo, @DbJobNo, @DbAmount)", conn);

                cmd4.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = intMax;
                cmd4.Parameters.Add("@DbJobNo", OleDbType.VarChar).Value = ids.invoiceNumber;
                cmd4.Parameters.Add("@DbAmount", OleDbType.Currency).Value = ids.paymentAmount;

                OleDbDataAdapter da4 = new OleDbDataAdapter(cmd4);
                da4.Fill(ds, "dataset");
            }
        }
        catch(Exception ex)
        {
            strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE: " + ex.Message;
            Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
            return strResult;
        }

        // An empty string means success.
        return "";
    }
    /// <summary>
    /// Applies a single payment from the gateway to the order or invoice whose JobNo is
    /// StrInvoiceID. Checks run for each matching job row: the balance must be nonzero and cover
    /// the amount, a customer number must be usable, and the type must be order or history. Jobs is
    /// then updated, and a Payments row is inserted with retries, followed by PayApplied and, for
    /// non-orders, AuditTrail. Returns an empty string on success, otherwise the logged message.
    /// </summary>
    public string ElsaVexPayInvoicePaid(string StrInvoiceID, string StrAmountPaid, string StrTransactionID, string customerno, string StrSurcharge = "0.00", int paymentMethod = 0)
    {
        TestConnection();
        DataSet ds = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(GetConnectionString());
        string strResult = "";

        try
        {
            DataTable dtElsaVex = GetDataTable("SELECT * FROM ElsaVexPay");
            DataRow rowElsaVex = dtElsaVex.Rows[0];

            string strPaymentType = "", thePaidBit = "";
            int intPaidBit = 0;
            strPaymentType = rowElsaVex["PaymentType"].ToString();

            string paidByName = "";
            DataTable paymentTypeNames = GetDataTable("SELECT * FROM PaymentTypes");
            // The last matching PaymentTypes row's Name becomes the label in the note line.
            DataRow[] paymentTypeNameRows = paymentTypeNames.Select("No = " + strPaymentType);
            foreach (DataRow paymentTypeNameRow in paymentTypeNameRows)
            {
                paidByName = paymentTypeNameRow["Name"].ToString();
            }

            // A null or non-numeric ID produces an empty table, so the Count test below
            // short-circuits and the \D test only ever sees a non-null string.
            DataTable jobsTable = Regex.IsMatch(StrInvoiceID ?? "", @"^\d+$")
                ? GetDataTable("SELECT * FROM Jobs WHERE JobNo = " + StrInvoiceID + " AND JobType = 3 OR JobNo = " + StrInvoiceID + " AND JobType = 0")
                : new DataTable();

            if(jobsTable.Rows.Count == 0 || Regex.IsMatch(StrInvoiceID, @"\D"))
            {
                strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Order not found - payment not received, Order No: " + StrInvoiceID;
                Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                return strResult;
            }

            String CustomerNo = "0";
            String JobNo      = "0";
            String todaysDate = " " + DateTime.Now.ToString("MM/dd/yyyy");
            int intJobType = 0;

            DataTable dtCustomAlerts = GetDataTable("SELECT * FROM CustomerAlerts"); // Option to put payment in Customer notes field
            var alertRows = dtCustomAlerts.Select("AlertType = 251");
            string Custom = "";
            foreach (DataRow customerAlertRow in alertRows)
            {
                Custom = customerAlertRow["AlertText"].ToString();
            }
            string[] CustomText = Custom.Split(',');

            decimal ptNewBal = 0;
            decimal StrAmount = 0;
            foreach (DataRow rr in jobsTable.Rows)
            {
                decimal.TryParse(StrAmountPaid, out StrAmount);

                string ptCurBal = rr["Balance"].ToString();
                string ptCurPaid = rr["Paid"].ToString();
                // A zero balance also rejects the payment. Likewise, Balance 40 with an amount of
                // 50 logs and returns.
                if(decimal.Parse(ptCurBal) == 0 || StrAmount > decimal.Parse(ptCurBal))
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- The amount paid from ElsaVex Pay was greater then the Job balance.";
                    Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                    return strResult;
                }

                ptNewBal = decimal.Parse(ptCurBal) - decimal.Parse(StrAmountPaid);
                // Example: Paid stored as -10 and an amount of 25 give ptNewPaid = 10 + 25 = 35,
                // which is written as -35; a Balance of 60 becomes 35.
                decimal ptNewPaid = decimal.Parse(ptCurPaid) * new decimal(-1) + decimal.Parse(StrAmountPaid);

                // A customer number supplied by the caller wins unless it is 31 or 0, in which
                // case the job's CusNo is used.
                if(customerno == "31" || customerno == "0")
                {
                    CustomerNo = rr["CusNo"].ToString();
                }
                else
                {
                    CustomerNo = customerno;
                }
                JobNo     = rr["JobNo"].ToString();
                string Note = rr["InvoiceNote"].ToString();
                // A blank or zero customer after that substitution stops the payment before this
                // row is written.
                if (string.IsNullOrEmpty(CustomerNo) || CustomerNo == "0")
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Customer ID is blank or 0";
                    Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                    return strResult;
                }
                string strType = rr["JobType"].ToString();
                Int32.TryParse(strType, out intJobType);
                // The checks and the update share one pass, so with two matching rows the first
                // may already be written when the second is rejected.
                if(!(intJobType == Constants.HISTORY || intJobType == Constants.ORDER))
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Amount paid from ElsaVex Pay did not target an Order. No amount applied";
                    Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                    return strResult;
                }

                // The WHERE clause matches by JobNo across both types, the same rows that the
                // SELECT returned.
                OleDbCommand cmd2 = new OleDbCommand(@"UPDATE Jobs
                                                         SET [Balance] = @DbBalance,
                                                             [Paid]    = @DbPaid,
                                                         [DatePaid]    = @DbPaidDate,
                                                         [InvoiceNote] = @DbInvoiceNote
                                                    WHERE JobNo = @DbJobNo AND (JobType = 3 OR JobType = 0)", conn);
                
                cmd2.Parameters.Add("@DbBalance", OleDbType.Currency).Value = ptNewBal;
                cmd2.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + ptNewPaid;
                cmd2.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = todaysDate;
                if(CustomText.Length > 10 && CustomText[10] == "1")
                {
                    if(CustomText[7] == "0")
                    {
                        decimal aPP = 0;
                        decimal.TryParse(StrAmountPaid, out aPP);
                        // The amount is parsed again for the note, so an unparsable amount prints
                        // as 0.
                        Note = Note + "\r\nPayment $" + aPP.ToString() + " " + paidByName + " " + todaysDate;
                    }
                    else
                    {
                        decimal bPP = 0;
                        decimal.TryParse(StrAmountPaid, out bPP);
                        Note = "Payment $" + bPP.ToString() + " " + paidByName + " " + todaysDate + "\r\n" + Note;
                    }
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = Note;
                }
                else
                {
                    //Skip writing the note to the CustomerNote field
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = Note;
                }
                cmd2.Parameters.Add("@DbJobNo", OleDbType.LongVarChar).Value = StrInvoiceID;

                OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
                da2.Fill(ds, "dataset");
            }

            DataTable paymentsTable = GetDataTable("SELECT * FROM Payments");
            DataTable customerTable = GetDataTable("SELECT * FROM Customers");
            DataTable paymentTypes = GetDataTable("SELECT * FROM PaymentTypes");
            DataRow[] paymentTypeRow = paymentTypes.Select("No = '" + strPaymentType + "'");
            foreach (DataRow paymentTypeRows in paymentTypeRow)
            {
                thePaidBit = paymentTypeRows["No"].ToString();
            }
            // intPaidBit ends as the PaymentTypes No matching the configured type, or 0 if none
            // matches or it doesn't parse.
            Int32.TryParse(thePaidBit, out intPaidBit);

            int intMax = 0;
            foreach (System.Data.DataRow row in paymentsTable.Rows)
            {
                int val = row.Field<int>("PayNo");
                intMax = Math.Max(intMax, val);
            }

            int numberOfRetries = 1;
            bool addPayment = false;
            // paymentgroup comes from the last job row's type: 1 for an order and 2 for anything
            // else.
            int paymentgroup = 0;
            if(intJobType == Constants.ORDER)
            {
                paymentgroup = 1;
            }
            else
            {
                paymentgroup = 2;
            }
            // Uses the same four-attempt PayNo stepping as the batch handler. todaysDate here
            // starts with a space and is converted by the provider.
            while(numberOfRetries < 5 && !addPayment)
            {
                addPayment = AddPayment(intMax += numberOfRetries, todaysDate, StrAmountPaid, CustomerNo, paymentgroup, intPaidBit, StrTransactionID, JobNo, StrSurcharge, Functions.GetCardType(paymentMethod));
                numberOfRetries++;
            }
            if(!addPayment)
            {
                strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Payment not recorded, Order No: " + JobNo;
                Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                return strResult;
            }


            // intMax now holds the PayNo of the successful attempt.
            OleDbCommand cmd4 = new OleDbCommand(@"INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])
                                                       VALUES(@DbPayNo, @DbJobNo, @DbAmount)", conn);

            cmd4.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = intMax;
            cmd4.Parameters.Add("@DbJobNo", OleDbType.Integer).Value = int.Parse(JobNo);
            cmd4.Parameters.Add("@DbAmount", OleDbType.Currency).Value = StrAmountPaid;

            OleDbDataAdapter da4 = new OleDbDataAdapter(cmd4);
            da4.Fill(ds, "dataset");
            
            if(intJobType != Constants.ORDER)
            {
                // No TransNo is given here. Both amounts are the parsed payment negated, so a
                // payment of 25 records -25.
                OleDbCommand auditcmd = new OleDbCommand(@"INSERT INTO AuditTrail ([TransDate], [JobNo], [Paid], [Balance], [JobType], [PropID]) VALUES(@DbTransDate, @DbJobNo, @DbPaid, @DbBalance, @DbJobTypes, @DbPropID)", conn);
                auditcmd.Parameters.Add("@DbTransDate", OleDbType.Date).Value = todaysDate;
                auditcmd.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(JobNo);
                auditcmd.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + StrAmount;
                auditcmd.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + StrAmount;
                auditcmd.Parameters.Add("@DbJobType", OleDbType.Integer).Value = Constants.HISTORY;
                auditcmd.Parameters.Add("@DbPropID", OleDbType.Integer).Value = 0;

                OleDbDataAdapter auditda = new OleDbDataAdapter(auditcmd);
                auditda.Fill(ds, "dataset");
            }
        }
        catch (Exception ex)
        {
            strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE: " + ex.Message;
            Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
            return strResult;
        }

        return "";
    }
    /// <summary>
    /// Single-payment handler with the same flow as the overload above, with these differences. The
    /// customer always comes from the job. The note label is fixed text. Payments rows go through
    /// AddPaymentOld without surcharge or card type. The AuditTrail row gets a TransNo computed as
    /// the current maximum plus one.
    /// </summary>
    public string ElsaVexPayInvoicePaidOld(string StrInvoiceID, string StrAmountPaid, string StrTransactionID)
    {
        TestConnection();
        DataSet ds = new DataSet("dataset");
        OleDbConnection conn = new OleDbConnection(GetConnectionString());
        string strResult = "";

        try
        {
            DataTable dtElsaVex = GetDataTable("SELECT * FROM ElsaVexPay");
            DataRow rowElsaVex = dtElsaVex.Rows[0];

            string strPaymentType = "", thePaidBit = "";
            int intPaidBit = 0;
            strPaymentType = rowElsaVex["PaymentType"].ToString();

            DataTable jobsTable = Regex.IsMatch(StrInvoiceID ?? "", @"^\d+$")
                ? GetDataTable("SELECT * FROM Jobs WHERE JobNo = " + StrInvoiceID + " AND JobType = 3 OR JobNo = " + StrInvoiceID + " AND JobType = 0")
                : new DataTable();

            // The rows are filtered again in memory with the same condition as the SQL, and only
            // JobRows drive the updates.
            var JobRows = jobsTable.Select("JobNo = " + StrInvoiceID + " AND JobType = 3 OR JobNo = " + StrInvoiceID + " AND JobType = 0");
            if(JobRows.Length == 0)
            {
                strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Order not found - payment not received, Order No: " + StrInvoiceID;
                Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                return strResult;
            }

            String CustomerNo = "0";
            String JobNo      = "0";
            String todaysDate = " " + DateTime.Now.ToString("MM/dd/yyyy");
            int intJobType = 0;

            DataTable dtCustomAlerts = GetDataTable("SELECT * FROM CustomerAlerts"); // Option to put payment in Customer notes field
            var alertRows = dtCustomAlerts.Select("AlertType = 251");
            string Custom = "";
            foreach (DataRow customerAlertRow in alertRows)
            {
                Custom = customerAlertRow["AlertText"].ToString();
            }
            string[] CustomText = Custom.Split(',');

            decimal ptNewBal = 0;
            decimal StrAmount = 0;
            foreach (DataRow rr in JobRows)
            {
                decimal.TryParse(StrAmountPaid, out StrAmount);

                string ptCurBal = rr["Balance"].ToString();
                string ptCurPaid = rr["Paid"].ToString();
                if(decimal.Parse(ptCurBal) == 0 || StrAmount > decimal.Parse(ptCurBal))
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- The amount paid from ElsaVex Pay was greater then the Job balance.";
                    Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                    return strResult;
                }

                ptNewBal = decimal.Parse(ptCurBal) - decimal.Parse(StrAmountPaid);
                decimal ptNewPaid = decimal.Parse(ptCurPaid) * new decimal(-1) + decimal.Parse(StrAmountPaid);

                // The customer is taken from the job row, with no substitution and no blank check.
                CustomerNo = rr["CusNo"].ToString();
                JobNo     = rr["JobNo"].ToString();
                string Note = rr["InvoiceNote"].ToString();
                string strType = rr["JobType"].ToString();
                Int32.TryParse(strType, out intJobType);
                if(!(intJobType == Constants.HISTORY || intJobType == Constants.ORDER))
                {
                    strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Amount paid from ElsaVex Pay did not target an Order. No amount applied";
                    Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                    return strResult;
                }

                OleDbCommand cmd2 = new OleDbCommand(@"UPDATE Jobs
                                                         SET [Balance] = @DbBalance,
                                                             [Paid]    = @DbPaid,
                                                         [DatePaid]    = @DbPaidDate,
                                                         [InvoiceNote] = @DbInvoiceNote
                                                    WHERE JobNo = @DbJobNo AND (JobType = 3 OR JobType = 0)", conn);
                
                cmd2.Parameters.Add("@DbBalance", OleDbType.Currency).Value = ptNewBal;
                cmd2.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + ptNewPaid;
                cmd2.Parameters.Add("@DbPaidDate", OleDbType.Date).Value = todaysDate;
                if(CustomText.Length > 10 && CustomText[10] == "1")
                {
                    if(CustomText[7] == "0")
                    {
                        decimal aPP = 0;
                        decimal.TryParse(StrAmountPaid, out aPP);
                        Note = Note + "\r\nPayment $" + aPP.ToString() + " ElsaVex Pay " + todaysDate;
                    }
                    else
                    {
                        decimal bPP = 0;
                        decimal.TryParse(StrAmountPaid, out bPP);
                        Note = "Payment $" + bPP.ToString() + " ElsaVex Pay" + todaysDate + "\r\n" + Note;
                    }
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = Note;
                }
                else
                {
                    //Skip writing the note to the CustomerNote field
                    cmd2.Parameters.Add("@DbInvoiceNote", OleDbType.VarChar).Value = Note;
                }
                cmd2.Parameters.Add("@DbJobNo", OleDbType.LongVarChar).Value = StrInvoiceID;

                OleDbDataAdapter da2 = new OleDbDataAdapter(cmd2);
                da2.Fill(ds, "dataset");
            }

            DataTable paymentsTable = GetDataTable("SELECT * FROM Payments");
            DataTable customerTable = GetDataTable("SELECT * FROM Customers");
            DataTable paymentTypes = GetDataTable("SELECT * FROM PaymentTypes");
            DataRow[] paymentTypeRow = paymentTypes.Select("No = '" + strPaymentType + "'");
            foreach (DataRow paymentTypeRows in paymentTypeRow)
            {
                thePaidBit = paymentTypeRows["No"].ToString();
            }
            Int32.TryParse(thePaidBit, out intPaidBit);

            int intMax = 0;
            foreach (System.Data.DataRow row in paymentsTable.Rows)
            {
                int val = row.Field<int>("PayNo");
                intMax = Math.Max(intMax, val);
            }

            int numberOfRetries = 1;
            bool addPayment = false;
            int paymentgroup = 0;
            if(intJobType == Constants.ORDER)
            {
                paymentgroup = 1;
            }
            else
            {
                paymentgroup = 2;
            }
            while(numberOfRetries < 5 && !addPayment)
            {
                // Uses the same four-attempt PayNo stepping as the other handlers, through
                // AddPaymentOld.
                addPayment = AddPaymentOld(intMax += numberOfRetries, todaysDate, StrAmountPaid, CustomerNo, paymentgroup, intPaidBit, StrTransactionID, JobNo);
                numberOfRetries++;
            }
            if(!addPayment)
            {
                strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "- Payment not recorded, Order No: " + JobNo;
                Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
                return strResult;
            }


            OleDbCommand cmd4 = new OleDbCommand(@"INSERT INTO PayApplied ([PayNo],[JobNo], [Amount])
                                                       VALUES(@DbPayNo, @DbJobNo, @DbAmount)", conn);

            cmd4.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = intMax;
            cmd4.Parameters.Add("@DbJobNo", OleDbType.Integer).Value = int.Parse(JobNo);
            cmd4.Parameters.Add("@DbAmount", OleDbType.Currency).Value = StrAmountPaid;

            OleDbDataAdapter da4 = new OleDbDataAdapter(cmd4);
            da4.Fill(ds, "dataset");
            
            if(intJobType != Constants.ORDER)
            {
                // TransNo is one more than the largest stored value, found by scanning the whole
                // AuditTrail table.
                DataTable AuditTrail = GetDataTable("SELECT * FROM AuditTrail");
                int auditMax = 0;
                foreach (System.Data.DataRow row in AuditTrail.Rows)
                {
                    int val  = row.Field<int>("TransNo");
                    auditMax = Math.Max(auditMax, val);                    
                }
                auditMax += 1;

                OleDbCommand auditcmd = new OleDbCommand(@"INSERT INTO AuditTrail ([TransNo], [TransDate], [JobNo], [Paid], [Balance], [JobType], [PropID]) VALUES(@DbTransNo, @DbTransDate, @DbJobNo, @DbPaid, @DbBalance, @DbJobTypes, @DbPropID)", conn);
                auditcmd.Parameters.Add("@DbTransNo", OleDbType.Integer).Value = auditMax;
                auditcmd.Parameters.Add("@DbTransDate", OleDbType.Date).Value = todaysDate;
                auditcmd.Parameters.Add("@DbJobNo", OleDbType.BigInt).Value = int.Parse(JobNo);
                auditcmd.Parameters.Add("@DbPaid", OleDbType.Currency).Value = "-" + StrAmount;
                auditcmd.Parameters.Add("@DbBalance", OleDbType.Currency).Value = "-" + StrAmount;
                auditcmd.Parameters.Add("@DbJobType", OleDbType.Integer).Value = Constants.HISTORY;
                auditcmd.Parameters.Add("@DbPropID", OleDbType.Integer).Value = 0;

                OleDbDataAdapter auditda = new OleDbDataAdapter(auditcmd);
                auditda.Fill(ds, "dataset");
            }
        }
        catch (Exception ex)
        {
            strResult = DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE: " + ex.Message;
            Files.WriteErrorLog(strResult, "ElsavexPayWebhooklog");
            return strResult;
        }

        return "";
    }
    /// <summary>
    /// Inserts row nRow of the table into sTableName, leaving out the integer column named
    /// sPrimary. Returns ExecuteInsert's result: the new identity, or 0 on failure.
    /// </summary>
    public int AddNew(DataTable table, string sTableName, string sPrimary, int nRow)
    {
        string sInsert = GetInsertString(table, sTableName, sPrimary, nRow);
        return ExecuteInsert(sInsert);
    }
    public int ExecuteInsert(string sSQL)
    {
        OleDbConnection con1 = new OleDbConnection(GetConnectionString());
        OleDbCommand cmd1 = new OleDbCommand(sSQL, con1);  // db .ExecuteNonQuery()
        int nID = 0;
        try
        {
            con1.Open();
            int nRet = cmd1.ExecuteNonQuery();
            if (nRet > 0)
            {
                // Contains is a substring test, so it matches any statement text that includes
                // INSERT INTO Customers.
                if (sSQL.Contains("INSERT INTO Customers")) {return nRet;}
                if (sSQL.Contains("INSERT INTO"))
                {
                    cmd1.CommandText = "SELECT @@Identity";
                    // This has to run before the connection closes, because @@Identity is tracked
                    // per connection.
                    nID = (int)cmd1.ExecuteScalar();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        con1.Close();
        return nID;
    }
    /// <summary>
    /// Inserts one Payments row. When the insert throws, it logs and returns false, and the
    /// callers' retry loops then try the next PayNo. The connection is never opened explicitly,
    /// because DataAdapter.Fill opens a closed connection itself and closes it again.
    /// </summary>
    private bool AddPayment(int LastPayNo, string TodaysDate, string StrAmountPaid, string CusNo, int PayGroup, int PaymentTypeNo, string StrTransactionID, string JobNo, string StrSurcharge, string cardType = "")
    {
        decimal decApp = new decimal(0);
        // An unparsable amount becomes 0 instead of failing.
        decimal.TryParse(StrAmountPaid, out decApp);
        try
        {
            DataSet ds = new DataSet("dataset");
            OleDbConnection conn = new OleDbConnection(GetConnectionString());

            // The placeholders bind by position, so the Add calls below must follow this column
            // order.
            OleDbCommand cmd3 = new OleDbCommand(@"INSERT INTO Payments ([PayNo], [Date], [Amount], [CusNo], [PayGroup], [PaidBy], [Reference], [Appliedto], [PostingNo], [PaymentSource], [Surcharge], [ProcessedBy], [CardType])
                                                   VALUES(@DbPayNo, @DbDate, @DbAmount, @DbCusNo, @DbPayGroup, @DbPaidBy, @DbReference, @DbAppliedto, @DbPostingNo, @DbPaymentSource, @DbSurcharge, @DbProcessedBy, @CardType)", conn);

            cmd3.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = LastPayNo;
            cmd3.Parameters.Add("@DbDate", OleDbType.Date).Value = TodaysDate;
            // Amount is bound as the parsed decimal, while Surcharge goes in as the caller's text
            // and is converted by the provider.
            cmd3.Parameters.Add("@DbAmount", OleDbType.Currency).Value = decApp;
            cmd3.Parameters.Add("@DbCusNo", OleDbType.Integer).Value = CusNo;
            cmd3.Parameters.Add("@DbPayGroup", OleDbType.Integer).Value = PayGroup;
            cmd3.Parameters.Add("@DbPaidBy", OleDbType.Integer).Value = PaymentTypeNo;
            cmd3.Parameters.AddWithValue("@DbReference", OleDbType.VarChar).Value = StrTransactionID;
            cmd3.Parameters.AddWithValue("@DbAppliedto", OleDbType.LongVarChar).Value = JobNo;    // (1) ONLY
            cmd3.Parameters.AddWithValue("@DbRPostingNo", OleDbType.Empty);
            cmd3.Parameters.Add("@DbPaymentSource", OleDbType.Integer).Value = 2;
            cmd3.Parameters.Add("@DbSurcharge", OleDbType.Currency).Value = StrSurcharge;
            cmd3.Parameters.Add("@DbProcessedBy", OleDbType.Integer).Value = 0;
            cmd3.Parameters.AddWithValue("@CardType", OleDbType.VarChar).Value = cardType;

            OleDbDataAdapter da3 = new OleDbDataAdapter(cmd3);
            da3.Fill(ds, "dataset");
            return true;
        }
        catch(Exception ex)
        {
            Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE - AddPaymentNo - " + LastPayNo + " " + ex.Message, "ElsaVexPayWebhookLog");
            return false;
        }
    }
    /// <summary>
    /// Same as AddPayment but without the Surcharge and CardType columns.
    /// </summary>
    private bool AddPaymentOld(int LastPayNo, string TodaysDate, string StrAmountPaid, string CusNo, int PayGroup, int PaymentTypeNo, string StrTransactionID, string JobNo)
    {
        decimal decApp = new decimal(0);
        decimal.TryParse(StrAmountPaid, out decApp);
        try
        {
            DataSet ds = new DataSet("dataset");
            OleDbConnection conn = new OleDbConnection(GetConnectionString());
            OleDbCommand cmd3 = new OleDbCommand(@"INSERT INTO Payments ([PayNo], [Date], [Amount], [CusNo], [PayGroup], [PaidBy], [Reference], [Appliedto], [PostingNo], [PaymentSource], [ProcessedBy])
                                                   VALUES(@DbPayNo, @DbDate, @DbAmount, @DbCusNo, @DbPayGroup, @DbPaidBy, @DbReference, @DbAppliedto, @DbPostingNo, @DbPaymentSource, @DbProcessedBy)", conn);

            cmd3.Parameters.Add("@DbPayNo", OleDbType.Integer).Value = LastPayNo;
            cmd3.Parameters.Add("@DbDate", OleDbType.Date).Value = TodaysDate;
            cmd3.Parameters.Add("@DbAmount", OleDbType.Currency).Value = decApp;
            cmd3.Parameters.Add("@DbCusNo", OleDbType.Integer).Value = CusNo;
            cmd3.Parameters.Add("@DbPayGroup", OleDbType.Integer).Value = PayGroup;
            cmd3.Parameters.Add("@DbPaidBy", OleDbType.Integer).Value = PaymentTypeNo;
            cmd3.Parameters.AddWithValue("@DbReference", OleDbType.VarChar).Value = StrTransactionID;
            cmd3.Parameters.AddWithValue("@DbAppliedto", OleDbType.LongVarChar).Value = JobNo;    // (1) ONLY
            cmd3.Parameters.AddWithValue("@DbRPostingNo", OleDbType.Empty);
            cmd3.Parameters.Add("@DbPaymentSource", OleDbType.Integer).Value = 2;
            cmd3.Parameters.Add("@DbProcessedBy", OleDbType.Integer).Value = 0;

            OleDbDataAdapter da3 = new OleDbDataAdapter(cmd3);
            da3.Fill(ds, "dataset");
            return true;
        }
        catch(Exception ex)
        {
            Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "EXCEPTION IN DATABASE - AddPaymentNo - " + LastPayNo + " " + ex.Message, "ElsaVexPayWebhookLog");
            return false;
        }
    }
    /// <summary>
    /// The format arguments are swapped relative to the text: {1} is the status and {0} is the
    /// JobID. Returns ExecuteUpdate's error message, which is empty on success.
    /// </summary>
    public string UpdateJobStatus(int nJobID, int nNewStatus)
    {
        string SQL = string.Format("UPDATE Jobs SET Jobs.Status={1} WHERE JobID = {0}", nJobID, nNewStatus);
        return ExecuteUpdate(SQL);
    }
    public string ExecuteUpdate(string sSQL)
    {
        int nRowsAffected = 0;
        return ExecuteUpdate(sSQL, ref nRowsAffected);
    }
    /// <summary>
    /// The connection opens outside the try, so a connection failure throws to the caller; only
    /// command errors become the returned message. On error, nRowsAffected stays 0.
    /// </summary>
    public string ExecuteUpdate(string sSQL, ref int nRowsAffected)
    {
        nRowsAffected = 0;
        string sError = "";
        using (OleDbConnection connection = new OleDbConnection(GetConnectionString()))
        {
            connection.Open();
            OleDbCommand cmd1 = new OleDbCommand(sSQL, connection); // db .ExecuteNonQuery()
            try
            {
                nRowsAffected = cmd1.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                sError = e.Message;
            }
        }
        return sError;
    }
    /// <summary>
    /// Builds a literal INSERT from one row, converting each column according to its .NET type. The
    /// column schema is read from the database so that strings can be cut to their defined length.
    /// Returns an empty string when nRow is out of range or the table has no columns.
    /// </summary>
    public string GetInsertString(DataTable table, string sTableName, string sPrimary, int nRow = 0)
    {
        DataRowCollection rows = table.Rows;
        DataColumnCollection columns = table.Columns;
        if (nRow >= rows.Count || columns.Count == 0)
        {
            return "";
        }

        OleDbConnection con1 = new OleDbConnection(GetConnectionString());
        con1.Open();
        // The restriction array limits the Columns schema to sTableName. Keying the result by
        // COLUMN_NAME makes the Find lookup below possible.
        DataTable schemaTable = con1.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, sTableName, null });
        con1.Close();
        schemaTable.PrimaryKey = new DataColumn[] { schemaTable.Columns["COLUMN_NAME"] };

        DataRow rows0 = rows[nRow];
        string sCols = "";
        string sVals = "";
        string sComma = "";
        foreach (DataColumn col1 in columns)
        {
            string sColumn = col1.ColumnName;
            string sValue = rows0[col1].ToString();
            // The switch compares the type's full name as text, such as System.Int32.
            switch (col1.DataType.ToString())
            {
                case "System.DateTime":
                    // Empty or MinValue dates drop the column from the INSERT and leave the value
                    // to the database; PasteJob relies on this to clear DateDue. Other dates
                    // become #value# literals in the current culture's format.
                    if (sValue == "" || sValue == DateTime.MinValue.ToString())
                    {
                        sColumn = ""; // remove from query
                    }
                    else {
                        sValue = "#" + sValue + "#";
                    }
                    break;
                case "System.Decimal":
                    // Empty or zero decimals are written as 0.0000.
                    if (sValue == "" || sValue == "0")
                    {
                        sValue = "0.0000";
                    }
                    break;
                case "System.Byte": // integer
                case "System.Int32":
                    // The integer column named by sPrimary is skipped, compared without regard to
                    // case; an empty sPrimary skips nothing.
                    if (sPrimary.Equals(sColumn, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue; // skip it
                    }
                    if (sValue == "")
                    {
                        sValue = "0";
                    }
                    break;
                case "System.String":
                    if (string.IsNullOrEmpty(sValue))
                    {
                        sValue = "''";
                    }
                    else
                    {
                        // Truncation happens before the quotes are doubled, so the length limit
                        // applies to the raw text. Example with a limit of 10: Hello "Bob" Smith
                        // is cut to Hello "Bob and then becomes "Hello ""Bob".
                        DataRow searched = schemaTable.Rows.Find(sColumn);
                        int nMax = Functions.ToInt(searched["CHARACTER_MAXIMUM_LENGTH"]);
                        if (nMax > 0 && sValue.Length > nMax)
                        {
                            sValue = sValue.Substring(0, nMax);
                        }
                        sValue = sValue.Replace("\"", "\"\"");
                        sValue = "\"" + sValue + "\"";
                    }
                    break;
                // Any other type, such as Boolean or Double, is inserted as its ToString text, and
                // an empty value becomes 0.
                default:
                    if (string.IsNullOrEmpty(sValue))
                    {
                        sValue = "0";
                    }
                    break;
            } // switch
            // Only the DateTime case can blank sColumn; the integer key case leaves the loop
            // iteration with continue and never reaches this point.
            if (!string.IsNullOrEmpty(sColumn))
            {
                sCols += sComma + "[" + col1.ColumnName + "]";
                sVals += sComma + sValue;
                sComma = ",";
            }
        } // foreach
        return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", sTableName, sCols, sVals);
    }
    /// <summary>
    /// Maps a named query to SQL, then replaces every ? with nID and every %d with the quoted
    /// format 'MM/DD/YYYY'. Example: CUS_1 with 7 gives SELECT * FROM Customers WHERE CusNo=7. An
    /// unknown name yields an empty string, which RunSQL turns into an empty result without
    /// querying.
    /// </summary>
    public string GetSqlByID(string sDataSetName, int nID, int nJobType = 0)
    {
        string SQL = "";
        switch (sDataSetName)
        {
            case "JOB_1":
                SQL = "SELECT * FROM Jobs WHERE JobID=?";
                break;
            case "ITM_1":
                SQL = "SELECT * FROM Items WHERE ItemID = ? ";
                break;
            case "CUS_1":
                SQL = "SELECT * FROM Customers WHERE CusNo=?";
                break;
            case "CON_1":
                SQL = "SELECT * FROM Contacts WHERE ContactNo=?";
                break;
            case "SHP_1":
                SQL = "SELECT * FROM Shipto WHERE ShiptoNo=?";
                break;
            case "EMP_1":
                SQL = "SELECT * FROM Employees WHERE EmpNo=?";
                break;
            case "TAX_1":
                SQL = "SELECT * FROM Taxes WHERE Taxes.[No]=?";
                break;
            case "JOB_1DATES":
                // The alias of the first date column depends on the job type. Order, history and
                // web-order types get Ordered plus the other date and Source columns; quotes get
                // Requested, and templates get Created.
                SQL = "SELECT Format(DateIn, %d) as ";
                // Source shows the originating type and number and is blank when FromJobNo is 0.
                // For example, FromJobType 1 with FromJobNo 55 shows Quote 55, and any FromJobType
                // above 3 reads as Web.
                string sourceRow = "IIF(FromJobNo=0, '', (IIF(FromJobType=0, 'Order', IIF(FromJobType=1, 'Quote', IIF(FromJobType=2, 'Template', IIF(FromJobType=3, 'History', 'Web'))))) & ' ' & FromJobNo ) as [Source]";
                switch (nJobType)
                {
                    case Constants.ORDER:
                    case Constants.HISTORY:
                    case Constants.WEBORDER:
                        SQL += "[Ordered], Format(DateProof, %d) as [Proof], Format(Jobs.DateDue, %d) & ' ' & TimeDue as [Due], Format(DateShipped, %d) as [Shipped], Format(DateReorder, %d) as [ReOrder], " + sourceRow;
                        break;
                    case Constants.QUOTE:
                    case Constants.WEBQUOTE:
                        SQL += "[Requested]";
                        break;
                    case Constants.TEMPLATE:
                        SQL += "[Created]";
                        break;
                }
                SQL += " FROM Jobs WHERE JobID=?";
                break;
            case "JOB_1TOTALS":
                // Paid, LateFee, Writeoff and Balance are added only for order, history and
                // web-order types.
                SQL = "SELECT Subtotal, Discount, Tax, Shipping, Postage";
                switch (nJobType)
                {
                    case Constants.ORDER:
                    case Constants.HISTORY:
                    case Constants.WEBORDER:
                        SQL += ", Paid, LateFee, Writeoff, Balance";
                        break;
                    case Constants.QUOTE:
                    case Constants.TEMPLATE:
                    case Constants.WEBQUOTE:
                        break;
                }
                SQL += " FROM Jobs WHERE JobID=?";
                break;
            case "BILLTO_ADDRESS":
                SQL = "SELECT Name, Address, Address2, City & ' ' & State & ' ' & Zip as [CityState] FROM Customers WHERE CusNo=?";
                break;
            case "SHIPTO_ADDRESS":
                SQL = "SELECT Attention, Company, Address, Address2, City & ' ' & State & ' ' & Zip as [CityState] FROM Shipto WHERE ShiptoNo=?";
                break;
            case "CUS_SHIPTO_LIST":
                SQL = "SELECT Shipto.Attention as [Attention], Shipto.Company as [Company], Shipto.Address as [Address], Shipto.Address2, Shipto.City, Shipto.State, Shipto.Zip, Shipto.ShiptoNo FROM Shipto WHERE Shipto.Type < 2 and Shipto.CusNo=? ORDER BY Company, Address";
                break;
            case "CUS_BILLTO_SHIPTO_LIST":
                // Both ? marks receive the same CusNo. The bill-to row has ShiptoNo 0, so it sorts
                // first.
                SQL = "SELECT Shipto.Attention as [Attention], Shipto.Company as [Company], Shipto.Address as [Address], Shipto.Address2, Shipto.City, Shipto.State, Shipto.Zip, Shipto.ShiptoNo "
                        + "FROM Shipto WHERE Shipto.Type < 2 and Shipto.CusNo=? UNION "
                        + "SELECT 'Bill To ->', Customers.Name, Customers.Address, Customers.Address2, Customers.City, Customers.State, Customers.Zip, 0 FROM Customers WHERE Customers.CusNo=? ORDER BY ShiptoNo, Company, Address";
                break;
            case "CUS_BUYERS":
                SQL = "SELECT Contacts.[Title], Contacts.[First], Contacts.[Last], Contacts.Email, Contacts.Phone, Contacts.Phone2, Contacts.Cell, ContactNo FROM Contacts WHERE CusNo=? ORDER BY Contacts.[First], Contacts.[Last]";
                break;
            case "BUYER_INFO":
                SQL = "SELECT First & ' ' & Last as [Name], Email, Phone, Phone2, Cell FROM Contacts WHERE ContactNo=?";
                break;
            case "JOB_INFO":
                SQL = "SELECT Jobs.JobNo, Jobs.Title, Contacts.First,Contacts.Last, Contacts.Email, Contacts.Phone, Contacts.Phone2, Contacts.Cell, Format(DateIn, %d) as [Ordered], Format(DateProof, %d) as [Proof], Format(Jobs.DateDue, %d) & ' ' & TimeDue as [Due], Format(DateShipped, %d) as [Shipped], Format(DateReorder, %d) as [ReOrder], IIF(Jobs.ShiptoNo <> 0, (Shipto.Company & ' ' & Shipto.Address), (Customers.Name & ' ' & Customers.Address)) as [To], Jobs.JobID FROM (ShipTo RIGHT JOIN (Contacts RIGHT JOIN (Customers RIGHT JOIN Jobs ON Customers.CusNo = Jobs.CusNo) ON Contacts.ContactNo = Jobs.BuyerNo) ON ShipTo.ShiptoNo = Jobs.ShiptoNo) INNER JOIN JobTypes ON Jobs.JobType = JobTypes.JobType WHERE Jobs.JobID=? ";
                break;
        }
        // Replace affects every question mark, so none of these queries may contain a literal ? of
        // its own.
        SQL = SQL.Replace("?", nID.ToString());
        SQL = SQL.Replace("%d", "'MM/DD/YYYY'");
        return SQL;
    }
    /// <summary>
    /// The filter puts JobType=n first so that GetJobTypeFromFilter can find it.
    /// </summary>
    public DataTable GetCusJobList(int nCusNo, int nJobType, bool bShowPrices)
    {
        return GetJobList(string.Format("Jobs.JobType={0} and Jobs.CusNo={1} ", nJobType, nCusNo), bShowPrices);
    }
    /// <summary>
    /// The columns depend on the job type read from sFilter, so the filter must contain JobType=n
    /// to get a type-specific layout; without it, type 0's layout is used.
    /// </summary>
    public DataTable GetJobList(string sFilter, bool bShowPrices)
    {
        int nJobType = GetJobTypeFromFilter(sFilter);
        string sJobTypeName = JobTypeName(nJobType);
        string sColOrder = "Jobs.JobNo as [" + sJobTypeName + "#], ";
        // The Web# column appears only for types up to 3. It is blank unless the job came from a
        // type of 4 or above with a nonzero number.
        string sColSource = nJobType > 3 ? "" : "IIF((FromJobType<4 or FromJobNo=0), '', FromJobNo) as [Web#], ";
        string sColBiller = "Jobs.Title, Jobs.CusNo as [Cust#], Contacts.First & ' ' & Contacts.Last as [Ordered by], " + DT("DateIn", "", ", ");
        // Balance is shown only when prices are on and it is above 0.01. It also requires an order
        // or web order with Status over 1, or any history job; otherwise the column holds an empty
        // string.
        string sColBalance = !bShowPrices ? "" : "IIF( (Jobs.Balance>0.01 and ((Jobs.JobType=0 and Jobs.Status>1) or (Jobs.JobType=3) or (Jobs.JobType=4 and Jobs.Status>1) ) ), Jobs.Balance, '') as [$ Balance], ";
        string baseSQL = "SELECT " + sColOrder + sColSource + sColBiller;
        string joinSQL = " FROM ((Contacts RIGHT JOIN (Customers RIGHT JOIN Jobs ON Customers.CusNo = Jobs.CusNo) ON Contacts.ContactNo = Jobs.BuyerNo)) INNER JOIN JobTypes ON Jobs.JobType = JobTypes.JobType ";
        string sFilterSQL = " WHERE " + sFilter;
        string orderSQL = " ORDER BY Jobs.JobType DESC, JobNo DESC";
        switch (nJobType)
        {
            case Constants.ORDER:
                baseSQL += DT("DateDue", "", ", ") + DT("DateShipped", "", ", ") + sColBalance;
                break;
            case Constants.WEBORDER:
                baseSQL += DT("DateDue", "", ", ") + sColBalance;
                break;
            case Constants.HISTORY:
                baseSQL += DT("DateShipped", "", ", ") + DT("DateReorder", "", ", ") + sColBalance;
                // History lists sort by ship date instead of by type and number.
                orderSQL = " ORDER BY Jobs.DateShipped DESC, Jobs.JobNo DESC";
                break;
            case Constants.QUOTE:
            case Constants.TEMPLATE:
            case Constants.WEBQUOTE:
                break;
        }
        return GetDataTable(baseSQL + "Jobs.JobID as [HIDE_JOBID] " + joinSQL + sFilterSQL + orderSQL, "JOB_LIST");
    }
    /// <summary>
    /// Returns a date column formatted in SQL; for example, DT("DateDue") gives Format(DateDue,
    /// 'MM/DD/YYYY') as [DateDue] followed by sComma.
    /// </summary>
    public string DT(string sField, string sAs = "", string sComma = ", ")
    {
        return string.Format("Format({0}, 'MM/DD/YYYY') as [{1}]{2}", sField, sAs == "" ? sField : sAs, sComma);
    }
    public string ItemStatus()
    {
        // x is a placeholder that Replace turns into Items.Status. The template contains no other
        // lowercase x, and any added text with one would be rewritten too. Service rows show Done
        // for status 0 and To-Do otherwise; other rows get named states for 0 to 3 and 17, and In
        // Production for anything else.
        string status = "IIF(Items.SerNo<>0 and x=0, 'Done', IIF(Items.SerNo<>0, 'To-Do', IIF(x=0,'Schedule', IIF(x=1,'Hold', IIF(x=2,'Wait', IIF(x=3,'Proof', IIF(x=17,'Done', 'In Production'))))))) as [Status], ";
        return status.Replace("x", "Items.Status");
    }
    public DataTable GetItemList(string sFilter, bool bShowPrices, bool bShowServices = false)
    {
        // Sub-items, whose SubNo isn't 0, get a null Price. Main items show a price above 0.01, No
        // Charge for smaller positive values and ? for zero or below.
        string prices = bShowPrices ? "IIF(Items.SubNo=0, IIF(Items.Price>0.01,Items.Price, IIF(Items.Price>0,'No Charge','?'))) as [Price], " : "";
        if (!bShowServices)
        {
            WebPage.AddToFilter(ref sFilter, "Items.SerNo=0");
        }
        string baseSQL = "SELECT Jobs.JobNo & '-' & Items.ItemNo as [Item No], Items.Description, Items.ChargeQty AS [Quantity], " + prices;
        string joinSQL = " FROM ProductTypes INNER JOIN (Items INNER JOIN Jobs ON Items.JobID = Jobs.JobID) ON ProductTypes.[No] = Items.Side1 ";
        string sFilterSQL = " WHERE " + sFilter;
        string orderSQL = " ORDER BY Jobs.JobNo, Items.ItemNo, Items.SubNo";
        // The job type is read after AddToFilter has changed the filter, so the caller's JobType=n
        // must still be present in it.
        int nJobType = GetJobTypeFromFilter(sFilter);
        switch (nJobType)
        {
            case Constants.ORDER:
                if (nJobType == Constants.ORDER)
                {
                    // Only orders get the status column.
                    baseSQL += DT("DateIn", "", ", ") + ItemStatus();
                }
                break;
            case Constants.HISTORY:
            case Constants.WEBORDER:
                baseSQL += DT("DateIn", "", ", ");
                break;
            case Constants.QUOTE:
            case Constants.WEBQUOTE:
                baseSQL += DT("DateIn", "", ", ");
                break;
        }
        return GetDataTable(baseSQL + "Items.ItemID as [HIDE_ITEMID] " + joinSQL + sFilterSQL + orderSQL, "ITEM_LIST");
    }
    /// <summary>
    /// Returns a WHERE clause for the item's job. Type 1 narrows it to the same item and sub-item,
    /// type 2 to the same item, and type 3 to SubNo below 2; any other type covers the whole job.
    /// Services are excluded unless bServices is set, and an unknown item gives an empty string.
    /// </summary>
    public string GetItemFilter(int nItemID, int nType, bool bServices)
    {
        DataSets.ItemsRow row1 = GetItemRow(nItemID);
        if (row1 == null)
        {
            return "";
        }
        string filter = string.Format(" WHERE Items.JobID={0}{1}", row1.JobID, bServices ? "" : " and Items.SerNo=0");
        switch (nType) { // type == 0 for single
            case 1:
                filter += string.Format(" and Items.ItemNo={0} and Items.SubNo={1}", row1.ItemNo, row1.SubNo); // 'item with subs'
                break;
            case 2:
                filter += string.Format(" and Items.ItemNo={0}", row1.ItemNo); // 'item with services'
                break;
            case 3:
                filter += " and Items.SubNo<2"; // 'items or subs'
                break;
        }
        return filter;
    }
    /// <summary>
    /// bAllSubs passes SubNo 0, which GetItemsTable treats as no sub-item filter. Returns null when
    /// the item doesn't exist.
    /// </summary>
    public DataTable GetItemTable(int nItemID, bool bAllSubs, bool bServices, bool bPrices, bool bAllFields)
    {
        DataSets.ItemsRow row1 = GetItemRow(nItemID);
        if (row1 == null)
        {
            return null;
        }
        return GetItemsTable(row1.JobID, row1.ItemNo, bAllSubs ? 0 : row1.SubNo, bServices, bPrices, bAllFields);
    }
    /// <summary>
    /// nItemNo and nSubNo filter only when positive. nSubNo -1 keeps main items and rows with SubNo
    /// 1.
    /// </summary>
    public DataTable GetItemsTable(int nJobID, int nItemNo, int nSubNo, bool bServices, bool bPrices, bool bAllFields)
    {
        string joinSQL = "";
        string orderSQL = " ORDER BY Items.ItemNo, Items.SubNo, Items.SortNo, Items.SerNo";
        string filterSQL = " WHERE Items.JobID=" + nJobID.ToString();
        if (nItemNo > 0)
        {
            filterSQL += string.Format(" and ItemNo = {0}", nItemNo);
        }
        if (nSubNo > 0)
        {
            filterSQL += string.Format(" and SubNo = {0}", nSubNo);
        }
        if (nSubNo == -1) // only Items and Parents
        {
            filterSQL += " and SubNo <= 1";
        }
        if (!bServices)
        {
            filterSQL += " and Items.SerNo = 0";
        }
        if (bAllFields)
        {
            joinSQL = "SELECT * FROM Items";
        }
        else
        {
            // Item# is blank for services, the ItemNo for main items and ItemNo.SubNo for
            // sub-items, such as 3.2.
            joinSQL = "SELECT IIF(Items.SerNo>0, '', IIF(Items.SubNo=0, Items.ItemNo, (Items.ItemNo & '.' & Items.SubNo))) AS [Item#_w_40], ";
            if (bServices)
            {
                // Employees see Category: Name. Other users see Name2, except that ~ hides the
                // description and an empty Name2 falls back to Category: Name.
                string sDesc = WebUser.IsEmpLoggedIn() ? "(ServiceCategories.CatName & ': ' & Services.Name)" : "IIF(Services.Name2 = '~', '', IIF(Services.Name2 <> '', Services.Name2, (ServiceCategories.CatName & ': ' & Services.Name)))";
                // Because of the inner joins, an item appears only when its SerNo has a Services
                // row with a matching category.
                joinSQL += "IIF(Items.SerNo > 0, " + sDesc + ", Items.Description) AS [Description], Items.ChargeQty AS [Quantity], Items.Price, Items.ItemID as [HIDE_ITEMID] FROM ServiceCategories INNER JOIN (Items INNER JOIN Services ON Items.SerNo = Services.SerNo) ON ServiceCategories.CatNo = Services.CatNo";
            }
            else
            {
                joinSQL += "Items.Description, Items.ChargeQty AS [Quantity], Items.Price, Items.ItemID as [HIDE_ITEMID] FROM Items";
            }
            if (!bPrices)
            {
                // Prices are removed by deleting the column text from the SELECT, which depends on
                // the exact spelling Items.Price followed by a comma and a space.
                joinSQL = joinSQL.Replace("Items.Price, ", "");
            }
        }
        return GetDataTable(joinSQL + filterSQL + orderSQL, "ITEMS_TBL");
    }
    public DataTable GetContact(int nContNo)
    {
        return GetDataByID("CON_1", nContNo);
    }
    public DataTable GetShipto(int nShipNo)
    {
        return GetDataByID("SHP_1", nShipNo);
    }
    /// <summary>
    /// nType reaches GetSqlByID as the job type, which only the JOB_1DATES and JOB_1TOTALS queries
    /// use. The result table is named after the query name.
    /// </summary>
    public DataTable GetDataByID(string sDataSetName, int nID, int nType = 0)
    {
        return GetDataTable(GetSqlByID(sDataSetName, nID, nType), sDataSetName);
    }
    public string GetCusName(int nCusNo)
    {
        // A customer number of 0 returns an empty name without querying.
        if (nCusNo != 0) {return GetFieldT("CUS_1", "Name", nCusNo);}
        return "";
    }
    public string GetEmpName(int nEmpNo)
    {
        if (nEmpNo != 0) {return GetFieldT("EMP_1", "Name", nEmpNo);}
        return "";
    }
    /// <summary>
    /// Returns the Path of the first Samples row for the item, read through GetFieldT; an ID of 0
    /// skips the query.
    /// </summary>
    public string GetSavedPath(int nItmID)
    {
        if (nItmID != 0)
        {
            return GetFieldT("SELECT [Path] FROM Samples WHERE ItemID = " + nItmID.ToString());
        }
        return "";
    }
    public int GetParentNo(int nCusNo)
    {
        return GetFieldI("SELECT ParentNo FROM Customers WHERE CusNo=" + nCusNo.ToString());
    }
    /// <summary>
    /// The New*Set and SaveNew* methods pass the same table and key names, so the key named here is
    /// also the column GetInsertString leaves out when saving.
    /// </summary>
    public DataTable NewJobSet()
    {
        return GetEmptyTable("Jobs", "JobID");
    }
    public DataTable NewItemSet()
    {
        return GetEmptyTable("Items", "ItemID");
    }
    public DataTable NewContactSet()
    {
        return GetEmptyTable("Contacts", "ContactNo");
    }
    public DataTable NewShiptoSet()
    {
        return GetEmptyTable("ShipTo", "ShiptoNo");
    }
    public int SaveNewJob(DataTable table, int nRow)
    {
        return AddNew(table, "Jobs", "JobID", nRow);
    }
    public int SaveNewContact(DataTable table, int nRow)
    {
        return AddNew(table, "Contacts", "ContactNo", nRow);
    }
    public int SaveNewShipTo(DataTable table, int nRow)
    {
        return AddNew(table, "Shipto", "ShiptoNo", nRow);
    }
    /// <summary>
    /// Copies job nJobID as a new job of type nPasteAs, numbered next for that type, and resets its
    /// status, print, shipping and payment fields. It saves the job and then copies every item row
    /// to the new JobID. A source that was a quote, web order or web quote is set to status 3.
    /// Returns the new JobID, or 0 if the job insert failed, in which case no items are copied.
    /// </summary>
    public int PasteJob(int nJobID, int nPasteAs)
    {
        DataTable do1 = GetDataByID("JOB_1", nJobID);
        DataRow row1 = do1.Rows[0];

        // For non-web types, taking the number advances the JobTypes counter even if the save
        // below fails.
        int NextNo = GetNextJobNo(nPasteAs);
        int OldNo = (int)row1["JobNo"];
        byte OldType = (byte)row1["JobType"];

        row1["JobType"] = nPasteAs;
        row1["JobNo"] = NextNo;
        row1["FromJobType"] = OldType;
        row1["FromJobNo"] = OldNo;
        row1["DateIn"] = DateTime.Today.Date;
        // A MinValue date is dropped by GetInsertString, so the copy writes no due date.
        row1["DateDue"] = DateTime.MinValue;
        row1["BuyerNo"] = WebUser.BuyNo;
        row1["Creator"] = "1";    // web user for job
        row1["Status"] = "0";
        row1["WOrderPrinted"] = "0"; // in case it was printed after being Estimated
        row1["InvoicePrinted"] = "0";
        row1["Shipping"] = "0";
        row1["Postage"] = "0";
        row1["Paid"] = "0";
        // Balance restarts as Subtotal plus Discount plus Tax, while Paid, Shipping and Postage
        // are set to zero.
        row1["Balance"] = Functions.ToDec(row1["Subtotal"]) + Functions.ToDec(row1["Discount"]) + Functions.ToDec(row1["Tax"]); // leave the tax ignored by customer for now, Billing will fix or do credits later

        // JobID is the key passed to AddNew, so it is left out of the insert and the returned
        // identity is the new JobID.
        int newjob_res = SaveNewJob(do1, 0);
        if (newjob_res != 0)
        {
            // Items are copied in ItemNo, SubNo, SerNo, SortNo order and keep their item numbers,
            // because 0 is passed as the new number.
            DataTable do2 = GetDataTable(string.Format("SELECT * FROM Items WHERE JobID = {0} ORDER BY ItemNo, SubNo, SerNo, SortNo", nJobID));
            for (int ii = 0; ii < do2.Rows.Count; ii++)
            {
                SaveNewItem(do2, ii, newjob_res, 0, ""); // copy the referenced items to the new job.
            }
            // Mark quote/weborder as converted
            int nNewStatus = -1;
            switch (OldType)
            {
                case Constants.QUOTE: // Estimate
                    nNewStatus = 3; // From Estimate to Accepted
                    break;
                case Constants.WEBORDER: // Web order
                case Constants.WEBQUOTE: // Web quote
                    nNewStatus = 3; // From Web order to Accepted
                    break;
            }
            if (nNewStatus > -1)
            {
                UpdateJobStatus(nJobID, nNewStatus);
            }
        }
        return newjob_res;
    }
    /// <summary>
    /// Saves row nRow as a new item of job nNewJobID and returns the new ItemID. A non-service item
    /// with a nonzero ID gets Up set to its old ItemID negated and carries over its saved sample
    /// path; any other row gets Status 1. The employee, Days2 and tag fields are reset, and a
    /// nonzero nNewItemNo renumbers the item.
    /// </summary>
    public int SaveNewItem(DataTable table, int nRow, int nNewJobID, int nNewItemNo, string sItemDoc)
    {
        DataRow row0 = table.Rows[nRow];
        int nItemID = (int)row0["ItemID"];
        int nSerNo = (int)row0["SerNo"];
        if (nItemID != 0 && nSerNo == 0)
        {
            row0["Up"] = -nItemID;
            if (sItemDoc == "")
            {
                // get 'saved as' sample 1, so we can pass it to ProdTrac
                sItemDoc = GetSavedPath(nItemID);
            }
        }
        else{
            // Invalid design ID was causing an exception!
            row0["Status"] = 1;
        }
        row0["EmpNo"] = 0;
        row0["Days2"] = 0;
        row0["Tag1"] = 0;
        row0["Tag2"] = 0;

        row0["JobID"] = nNewJobID.ToString();
        if (nNewItemNo > 0)
        {
            row0["ItemNo"] = nNewItemNo.ToString();
        }
        // The Samples row needs the new ItemID, so it is inserted only after AddNew returns; an ID
        // of 0 makes InsertToSamples do nothing.
        int nNewID = AddNew(table, "Items", "ItemID", nRow);
        if (sItemDoc != "")
        {
            InsertToSamples(nNewID, sItemDoc);
        }
        return nNewID;
    }
    /// <summary>
    /// Same as SaveNewItem, except that Status, EmpNo, Tag1 and Tag2 are kept from the source row
    /// and only Days2 is reset.
    /// </summary>
    public int SaveNewItemJobLink(DataTable table, int nRow, int nNewJobID, int nNewItemNo, string sItemDoc)
    {
        DataRow row0 = table.Rows[nRow];
        int nItemID = (int)row0["ItemID"];
        int nSerNo = (int)row0["SerNo"];
        if (nItemID != 0 && nSerNo == 0)
        {
            row0["Up"] = -nItemID;
            if (sItemDoc == "")
            {
                // get 'saved as' sample 1, so we can pass it to ProdTrac
                sItemDoc = GetSavedPath(nItemID);
            }
        }
        row0["Days2"] = 0;

        row0["JobID"] = nNewJobID.ToString();
        if (nNewItemNo > 0)
        {
            row0["ItemNo"] = nNewItemNo.ToString();
        }
        int nNewID = AddNew(table, "Items", "ItemID", nRow);
        if (sItemDoc != "")
        {
            InsertToSamples(nNewID, sItemDoc);
        }
        return nNewID;
    }
    /// <summary>
    /// Double quotes in the path are doubled inside the double-quoted literal, matching the string
    /// handling in GetInsertString.
    /// </summary>
    public void InsertToSamples(int nItemID, string sDocPath)
    {
        if (nItemID != 0 && !string.IsNullOrEmpty(sDocPath))
        {
            ExecuteInsert(string.Format("INSERT INTO Samples (ItemID, [Path]) VALUES ({0}, \"{1}\")", nItemID, sDocPath.Replace("\"", "\"\"")));
        }
    }
    /// <summary>
    /// Loads the rows of the named query for nID, such as BILLTO_ADDRESS or SHIPTO_ADDRESS, and
    /// flattens them with Functions.ToTextRows.
    /// </summary>
    public string FormatAddress(string sDataSetName, int nID, string sBreak = "<br/>")
    {
        DataTable table = GetDataByID(sDataSetName, nID);
        return Functions.ToTextRows(table);
    }
    /// <summary>
    /// Matching ignores case, and catalog is a synonym for template. A null or unknown name falls
    /// back to TEMPLATE.
    /// </summary>
    public int JobTypeNo(string sJobType)
    {
        if (sJobType != null)
        {
            switch (sJobType.ToLower())
            {
                case "order":
                    return Constants.ORDER;
                case "quote":
                    return Constants.QUOTE;
                case "catalog":
                case "template":
                    return Constants.TEMPLATE;
                case "history":
                    return Constants.HISTORY;
                case "weborder":
                    return Constants.WEBORDER;
                case "webquote":
                    return Constants.WEBQUOTE;
            }
        }
        return Constants.TEMPLATE;
    }
    /// <summary>
    /// History jobs display as Invoice and quotes as Estimate; an unknown type gives ?.
    /// </summary>
    public string JobTypeName(int nJobType)
    {
        switch (nJobType)
        {
            case Constants.ORDER: return "Order";
            case Constants.QUOTE: return "Estimate";
            case Constants.TEMPLATE: return "Template";
            case Constants.HISTORY: return "Invoice";
            case Constants.WEBORDER: return "WebOrder";
            case Constants.WEBQUOTE: return "WebQuote";
            default: return "?";
        }
    }
    public bool IsOrder(int nJobType)
    {
        return nJobType == Constants.ORDER || nJobType == Constants.WEBORDER;
    }
    public bool IsQuote(int nJobType)
    {
        return nJobType == Constants.QUOTE || nJobType == Constants.WEBQUOTE;
    }
    public bool IsTemplate(int nJobType)
    {
        return nJobType == Constants.TEMPLATE;
    }
    public bool IsHistory(int nJobType)
    {
        return nJobType == Constants.HISTORY;
    }
    /// <summary>
    /// Each type has its own status meanings. Unlisted values fall back to In Progress for orders,
    /// Open for quotes and Offset Printing for templates, and history has no status text. Web types
    /// map 1 to 5 to names and show anything else as In Review.
    /// </summary>
    public string GetJobStatus(int nJobType, int nStatus)
    {
        switch (nJobType)
        {
            case Constants.ORDER:
                switch (nStatus)
                {
                    default: return "In Progress";
                    case 1: return "On Hold";
                    case 2: return "Ready to Ship";
                    case 3: return "Shipped";
                }
            case Constants.QUOTE:
                switch (nStatus)
                {
                    default: return "Open";
                    case 3: return "Accepted";
                    case 4: return "Declined";
                }
            case Constants.TEMPLATE:
                switch (nStatus)
                {
                    default: return "Offset Printing";
                    case 1: return "Digital Printing";
                    case 2: return "Web Printing";
                }
            case Constants.HISTORY:
                return "";
            case Constants.WEBORDER:
            case Constants.WEBQUOTE:
                switch (nStatus)
                {
                    case 1: return "In Review";
                    case 2: return "Needs Approval";
                    case 3: return "Approved";
                    case 4: return "Converted";
                    case 5: return "Cancelled";
                }
                return "In Review";
        }
        return "?";
    }
    /// <summary>
    /// Values 0 to 4 and 17 have fixed names. Any other status is treated as a ServiceDepartments
    /// DepNo, and its DepName is returned.
    /// </summary>
    public string GetItmStatus(int nStatus)
    {
        switch (nStatus)
        {
            case 0: return "Schedule";
            case 1: return "Hold";
            case 2: return "Wait";
            case 3: return "Proof";
            case 4: return "In Production";
            case 17: return "Done";
        }
        return GetFieldT(string.Format("SELECT DepName FROM ServiceDepartments WHERE DepNo={0}", nStatus));
    }
    /// <summary>
    /// Removes spaces first, then reads the single character after JobType= as the type. Example:
    /// Jobs.JobType = 3 and Jobs.CusNo=12 gives 3. Only one digit is read, and a filter without
    /// JobType= returns 0.
    /// </summary>
    public int GetJobTypeFromFilter(string sFilter)
    {
        sFilter = sFilter.Replace(" ", "");
        int n = sFilter.IndexOf("JobType=", StringComparison.CurrentCultureIgnoreCase);
        if (n > -1)
        {
            return Functions.ToInt(sFilter.Substring(n+8, 1));
        }
        return 0;
    }
    /// <summary>
    /// Any positive Mix value counts as locked.
    /// </summary>
    public bool IsItemLocked(int nItemID)
    {
        int mixit = GetFieldI(string.Format("SELECT Mix FROM Items WHERE ItemID={0}", nItemID));
        return mixit > 0; // mixit = 2 is bound, (don't care about these, it's mostly decorative for booklets)
    }
    /// <summary>
    /// A nonzero nCusNo also requires the job to belong to that customer.
    /// </summary>
    public int GetJobID(int nJobType, int nJobNo, int nCusNo)
    {
        string sNumMatch = string.Format("SELECT JobID FROM Jobs WHERE JobType = {0} and JobNo = {1}", nJobType, nJobNo);
        if (nCusNo != 0)
        {
            sNumMatch += string.Format(" and CusNo = {0}", nCusNo);
        }
        return GetFieldI(sNumMatch);
    }
    public int GetItemJobID(int nItemID)
    {
        return GetFieldI(string.Format("SELECT JobID FROM Items WHERE ItemID = {0}", nItemID));
    }
    public int GetJobType(int nJobID)
    {
        return GetFieldI(string.Format("SELECT Jobs.JobType FROM Jobs WHERE Jobs.JobID={0}", nJobID));
    }
    public int GetItemJobType(int nItemID)
    {
        return GetFieldI(string.Format("SELECT Jobs.JobType FROM Items INNER JOIN Jobs ON Items.JobID = Jobs.JobID WHERE Items.ItemID={0}", nItemID));
    }
    public string GetJobTypeAndNo(int nJobID)
    {
        // Produces the JobTypes name followed by the job number, with Standard renamed to
        // Template.
        string txt = GetFieldT(string.Format("SELECT JobTypes.Name & ' ' & Jobs.JobNo FROM JobTypes INNER JOIN Jobs ON JobTypes.JobType = Jobs.JobType WHERE Jobs.JobID={0}", nJobID));
        return txt.Replace("Standard", "Template");
    }
    public decimal GetSubItemPrice(int nJobID, int nItemNo)
    {
        // Sums the prices of the item's non-service rows whose price lies outside 0.01 of zero.
        string matchPriceSubItem = string.Format("SELECT Sum(Price) FROM Items WHERE JobID={0} AND ItemNo={1} and SerNo=0 and (Price < -0.01 or Price > 0.01)", nJobID, nItemNo);
        return GetFieldD(matchPriceSubItem);
    }
    public bool AllItemsPriced(int nJobID)
    {
        // Counts non-service items priced within 0.0001 of zero; the job counts as fully priced
        // when there are none.
        string countZeroPrice = string.Format("SELECT Count(Price) FROM Items WHERE JobID={0} and SerNo=0 and (Price >= -0.0001 and Price <= 0.0001)", nJobID);
        int zeros = GetFieldI(countZeroPrice);
        return zeros == 0;
    }
    /// <summary>
    /// Splits text such as 1234-2-1 on hyphens into JobNo 1234, ItemNo 2 and SubNo 1. It then
    /// returns the JobID of that JobNo for nJobType; a negative nJobType skips the lookup and
    /// returns 0.
    /// </summary>
    public int ParseJobItemNo(string sJobItemNo, ref int nJobNo, ref int nItemNo, ref int nSubNo, int nJobType)
    {
        ArrayList arr3 = Functions.ToArrayList(sJobItemNo, "-", 3);
        nJobNo = Functions.ToInt(arr3[0]);
        nItemNo = Functions.ToInt(arr3[1]);
        nSubNo = Functions.ToInt(arr3[2]);
        if (nJobType > -1)
        {
            string jobIDmatch = string.Format("SELECT JobID FROM Jobs WHERE JobType={0} and JobNo={1}", nJobType, nJobNo);
            return GetFieldI(jobIDmatch);
        }
        return 0;
    }
    public int GetItemID(string sJobItemNo, int nJobType)
    {
        int nJobNo = 0;
        int nItemNo = 0;
        int nSubNo = 0;
        ParseJobItemNo(sJobItemNo, ref nJobNo, ref nItemNo, ref nSubNo, nJobType);
        // The job and item numbers must both be positive, and the lookup excludes service rows.
        if (nJobNo > 0 && nItemNo > 0)
        {
            return GetFieldI(string.Format("SELECT ItemID FROM Items INNER JOIN Jobs ON Items.JobID = Jobs.JobID WHERE JobType={0} and Jobs.JobNo={1} and ItemNo={2} and SubNo={3} and Items.SerNo=0", nJobType, nJobNo, nItemNo, nSubNo));
        }
        return 0;
    }
    /// <summary>
    /// Finds the item rows addressed by sJobItemNo and uses bDoPricing to tell the caller whether
    /// to reprice them. ItemNo 0 returns the whole job. A mixed item can switch to another item on
    /// the same Side1 whose quantity, and sheet count if given, match the new values; a non-mixed
    /// item can switch by sheet count. Returns an empty table when the job isn't found.
    /// </summary>
    public DataTable GetItemsByJobNo(string sJobItemNo, int nNewQty, int nJobType, ref bool bDoPricing, int nNewSheets)
    {
        int nJobNo = 0;
        int nItemNo = 0;
        int nSubNo = 0;
        int nJobID = ParseJobItemNo(sJobItemNo, ref nJobNo, ref nItemNo, ref nSubNo, nJobType);
        DataTable dt1 = new DataTable();
        if (nJobID > 0)
        {
            string baseSQL = "SELECT * FROM Items ";
            // With pricing on, service rows are left out of every query below.
            string pricingText = bDoPricing ? " and SerNo=0" : ""; // 'skip' service or sample
            string baseFilter = string.Format("WHERE JobID={0}{1}", nJobID, pricingText);
            string orderSQL = " ORDER BY ItemNo, SubNo, SerNo, SortNo";
            if (nItemNo == 0)
            {
                // item 0 is for services!
                dt1 = GetDataTable(baseSQL + baseFilter + orderSQL);
                if (bDoPricing && dt1.Rows.Count > 0)
                {
                    // Any mixed item in the job turns pricing off for the whole-job case.
                    DataTable dtmatch6 = GetDataTable(baseSQL + baseFilter + " and Items.Mix>0" + orderSQL);
                    if (dtmatch6.Rows.Count > 0)
                    {
                        bDoPricing = false; // fall back on JobPanel 'Auto-Price'
                    }
                }
                return dt1;
            }
            dt1 = GetDataTable(baseSQL + baseFilter + string.Format(" and ItemNo={0}", nItemNo) + orderSQL);
            if (dt1.Rows.Count > 0)
            {
                DataRow item1 = dt1.Rows[0];
                int nItemQty = (int)item1["ChargeQty"];
                byte nSide1 = (byte)item1["Side1"];
                bool bMix = (byte)item1["Mix"] > 0;
                // A new quantity of 0 means the quantity is unchanged.
                bool bQtyChanged = nNewQty > 0 ? nNewQty != nItemQty : false;
                string sSheetPre = string.Format("SELECT ItemNo FROM Items WHERE JobID={0} and SerNo=0 and Side1 = {1}", nJobID, nSide1);
                string sSheetQty = string.Format(" and ChargeQty = {0}", nNewQty);
                string sSheetSheets = string.Format(" and Sheets = {0}", nNewSheets);
                int nSheetItem = 0;
                // Example: item 1 is mixed on Side1 5 with quantity 500, and item 2 on the same
                // Side1 has 1000. Asking for 1234-1 with quantity 1000 and no sheets finds item 2,
                // returns its rows and turns pricing off.
                if (bMix)
                {
                    // if mixed qty check other sides!
                    if (nNewSheets > 0)
                    {
                        nSheetItem = GetFieldI(sSheetPre + sSheetQty + sSheetSheets);
                    }
                    else if (bQtyChanged)
                    {
                        nSheetItem = GetFieldI(sSheetPre + sSheetQty);
                    }
                    if (nSheetItem > 0)
                    {
                        dt1 = GetDataTable(baseSQL + baseFilter + string.Format(" and ItemNo={0}", nSheetItem) + orderSQL);
                    }
                    else if (bDoPricing)
                    {
                        // When pricing was requested and no item matches, an empty table is
                        // returned.
                        dt1.Clear(); // if new quantity doesn't match - (autoprice) wont work, so pretend it was not found.
                    }
                    bDoPricing = false; // don't repeat the error above in CalculateItems..
                    return dt1;
                }
                // this might be a specification edit of a different item
                // double sided items were missing needed data when comparing the items sheets amount
                if (nNewSheets > 0)
                {
                    // The first item on the same Side1 with the requested sheet count replaces the
                    // result, and pricing then runs only if the quantity changed.
                    nSheetItem = GetFieldI(sSheetPre + sSheetSheets); // (Sheet Qty must match)
                    if (nSheetItem > 0)
                    {
                        dt1 = GetDataTable(baseSQL + baseFilter + string.Format(" and ItemNo={0}", nSheetItem) + orderSQL);
                        bDoPricing = bQtyChanged;
                    }
                }
            }
        }
        return dt1;
    }
    /// <summary>
    /// A tax number of 0 zeroes both taxable amounts and both taxes, without adding shipping or
    /// postage. Otherwise one rate is computed by GetTaxAmount, which can add shipping and postage
    /// to cTaxable, and the second pair is set to zero.
    /// </summary>
    public void CalculateTax(ref decimal cTaxable, decimal cShip, decimal cPostage, int nTaxNo, ref decimal cTax, ref decimal cTaxable2, ref decimal cTax2)
    {
        bool bConvert = false;
        if (nTaxNo == 0)
        {
            cTaxable = 0;
            cTaxable2 = 0;
            cTax = 0;
            cTax2 = 0;
            return; //  if tax is not used, don't roundup/tax shipping (nor 0 as taxable when its actually taxable)
        }
        if (bConvert)
        {
            switch (nTaxNo)
            {
                default: // 1
                    GetTaxAmount(ref cTaxable, cShip, cPostage, nTaxNo, ref cTax);
                    cTaxable2 = 0;
                    cTax2 = 0;
                    break;
                case 2:
                    GetTaxAmount(ref cTaxable, cShip, cPostage, nTaxNo, ref cTax);
                    cTaxable2 = cTaxable;
                    cTax2 = cTax;
                    break;
                case 3:
                    cTaxable2 = cTaxable;
                    GetTaxAmount(ref cTaxable, cShip, cPostage, 1, ref cTax);
                    GetTaxAmount(ref cTaxable2, cShip, cPostage, 2, ref cTax2);
                    cTax = cTax + cTax2;
                    break;
            }
        }
        else
        {
            GetTaxAmount(ref cTaxable, cShip, cPostage, nTaxNo, ref cTax);
            cTaxable2 = 0;
            cTax2 = 0;
        }
    }
    /// <summary>
    /// Looks up tax nTaxNo and adds shipping and postage to the taxable amount when the tax row's
    /// flags are set. TaxPercent is scaled by 0.0001 before CalculateAmount applies it as a
    /// percent: 82500 gives 8.25 percent, so a taxable amount of 100.00 yields 8.25. A missing tax
    /// row, or a taxable amount of exactly 0.0001, zeroes both outputs.
    /// </summary>
    public void GetTaxAmount(ref decimal cTaxable, decimal cShip, decimal cPostage, int nTaxNo, ref decimal cTax)
    {
        if (nTaxNo > 0)
        {
            DataTable do3 = GetDataByID("TAX_1", nTaxNo);
            if (do3.Rows.Count > 0)
            {
                DataRow row3 = do3.Rows[0];
                byte nShipping = (byte)row3["TaxShipping"]; // "1" = TaxShipping (yes or no)
                byte nPostage = (byte)row3["TaxPostage"];
                byte nRoundUp = (byte)row3["RoundUp"];
                int nTaxPercent = (int)row3["TaxPercent"];
                if (nShipping > 0) // TRUE / FALSE
                {
                    cTaxable = cTaxable + cShip;
                }
                if (nPostage > 0) // TRUE / FALSE
                {
                    cTaxable = cTaxable + cPostage;
                }
                // This test is true for every value except exactly 0.0001, including 0, for which
                // CalculateAmount then returns 0 tax.
                if (cTaxable < 0.0001M || cTaxable > 0.0001M)
                {
                    CalculateAmount(cTaxable, ref cTax, 0.0001M * nTaxPercent, true, nRoundUp > 0);
                    return;
                }
            }
        }
        cTaxable = 0;
        cTax = 0;
    }
    /// <summary>
    /// Sets cCurr2 to dPercent percent of cCurr1, rounded to cents. With round-up, 8.2512 rounds to
    /// 8.25, which is below the raw value, so 8.26 is returned. Math.Round on decimal rounds halves
    /// to even, so 10.005 becomes 10.00, and round-up lifts it to 10.01. For negatives, -3.456
    /// rounds to -3.46, which is lower, so it becomes -3.45.
    /// </summary>
    public void CalculateAmount(decimal cCurr1, ref decimal cCurr2, decimal dPercent, bool bMax100, bool bRoundup)
    {
        if (dPercent == 0 || cCurr1 == 0 || cCurr1 == 0.0001M)
        {
            cCurr2 = 0;
            return;
        }
        // With bMax100 set, the percent is clamped to the range -100 to 100.
        if (bMax100)
        {
            if (dPercent > 100)
            {
                dPercent = 100;
            }
            else if (dPercent < -100)
            {
                dPercent = -100;
            }
        }
        decimal cAmount = cCurr1 * 0.01M * dPercent;
        cCurr2 = cAmount;
        cCurr2 = Math.Round(cCurr2, 2);
        if (bRoundup && cCurr2 < cAmount)
        {
            cCurr2 = cCurr2 + 0.01M;
        }
    }
    /// <summary>
    /// Fills a typed Jobs table. Returns null both when no rows match and when the query throws;
    /// the error goes only to the console.
    /// </summary>
    public DataSets.JobsDataTable GetJobs(string sSQL)
    {
        using (OleDbConnection conn = new OleDbConnection(GetConnectionString()))
        {
            try
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand(sSQL, conn);
                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                OleDbCommandBuilder com = new OleDbCommandBuilder(da);
                DataSets.JobsDataTable dt1 = new DataSets.JobsDataTable();
                if (da.Fill(dt1) > 0)
                {
                    return dt1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        return null;
    }
    /// <summary>
    /// GetJobs returns null when nothing is found, so Rows[0] is read only when at least one row
    /// exists.
    /// </summary>
    public DataSets.JobsRow GetJobRow(int nJobID)
    {
        DataSets.JobsDataTable do1 = GetJobs(string.Format("SELECT * FROM Jobs WHERE JobID={0}", nJobID));
        if (do1 != null)
        {
            return (DataSets.JobsRow)do1.Rows[0];
        }
        return null;
    }
    public DataSets.ItemsDataTable GetItems(string sSQL)
    {
        using (OleDbConnection conn = new OleDbConnection(GetConnectionString()))
        {
            try
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand(sSQL, conn);
                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                OleDbCommandBuilder com = new OleDbCommandBuilder(da);
                DataSets.ItemsDataTable dt1 = new DataSets.ItemsDataTable();
                if (da.Fill(dt1) > 0)
                {
                    return dt1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        return null;
    }
    /// <summary>
    /// Works like GetJobRow for items; GetItemFilter and GetItemTable rely on the null return for
    /// unknown IDs.
    /// </summary>
    public DataSets.ItemsRow GetItemRow(int nItemID)
    {
        DataSets.ItemsDataTable do1 = GetItems(string.Format("SELECT * FROM Items WHERE ItemID={0}", nItemID));
        if (do1 != null)
        {
            return (DataSets.ItemsRow)do1.Rows[0];
        }
        return null;
    }
    /// <summary>
    /// Accepts the key when it equals the SecretKey of the first Web2Print row; otherwise the first
    /// ElsaVexPay row's key is tried. Both tables need at least one row, because Rows[0] is read
    /// without a check.
    /// </summary>
    public static bool AuthenticateApiKey(string key)
    {
        DataBase d = new DataBase();
        var data = d.GetDataTable("SELECT * FROM Web2Print");
        DataRow dr = data.Rows[0];
        string secretKey = dr["SecretKey"].ToString();
        if(secretKey == "" || key != secretKey)
        {
            data = d.GetDataTable("SELECT * FROM ElsaVexPay");
            dr = data.Rows[0];
            secretKey = dr["SecretKey"].ToString();
        }
        if(secretKey == "" || key != secretKey)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Reads the CustomIntegrations row with this ID; the key must equal its SecretKey and Enabled
    /// must be at least 1. An ID with no row makes Rows[0] throw instead of returning false.
    /// </summary>
    public static bool AuthenticateCustomIntegrationKey(string key, int id)
    {
        DataBase d = new DataBase();
        var data = d.GetDataTable("SELECT * FROM CustomIntegrations WHERE ID = " + id);
        DataRow dr = data.Rows[0];
        string secretKey = dr["SecretKey"].ToString();
        int enabled = (byte)dr["Enabled"];
        if (key != secretKey || enabled < 1)
        {
            return false;
        }
        return true;
    }
}
