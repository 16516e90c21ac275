/*
 * Reads payments, surcharge settings, payment tokens, payment terms and taxes from an OLE DB
 * database, and writes accounting IDs back to the Terms and Taxes tables. The results come back
 * wrapped in WebResponse objects. The reading methods open a connection from
 * db.GetConnectionString(), fill a DataTable through OleDbDataAdapter and map its rows onto model
 * objects; the two update methods run a parameterized UPDATE instead. The payment readers get one
 * row per join match and fold consecutive rows sharing a key into a single PlanPayment holding a
 * list of InvoicePaid entries. While folding, they call GetSurchargeName, which runs its own
 * settings query for every new payment. Failures inside the methods are caught rather than thrown,
 * and no state is shared between calls beyond the db field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Generic_Functions;
using Newtonsoft.Json.Linq;
using System.Collections;

/// <summary>
/// Summary description for PaymentsApi
/// </summary>
public class PaymentsApi
{
    /// <summary>
    /// Every method uses this only to obtain a connection string; each call builds its own
    /// OleDbConnection from it.
    /// </summary>
    DataBase db = new DataBase();

    public PaymentsApi()
    {
    }

    /// <summary>
    /// Picks one of three WHERE clauses: a date range when both dates are non-empty, otherwise an
    /// exact Reference match when transactionId is non-empty, otherwise a default filter. The
    /// result data is the grouped payment list serialized to a JSON string.
    /// </summary>
    public WebResponse GetPayments(string startDate = "", string endDate = "", string transactionId = "")
    {
        WebResponse response = new WebResponse();

        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("", conn);

            string query = "";

            // LEFT JOINs keep a payment that has no applied jobs, customer, contact or credit,
            // with nulls in those columns. Amount and PayNo are selected from more than one table,
            // so the row reads below use table-qualified names such as "Payments.Amount" and
            // "PayApplied.Amount".
            query = String.Format(@"SELECT Credits.Amount, Payments.PayNo, Payments.CusNo, Payments.PaidBy, Payments.Date, Payments.Reference, Payments.Surcharge, Payments.Amount, PayApplied.PayNo, PayApplied.JobNo, Jobs.JobID, PayApplied.Amount, Contacts.First, Contacts.Last, Customers.Name
                                          FROM ((((Payments LEFT JOIN PayApplied ON Payments.PayNo = PayApplied.PayNo) LEFT JOIN Customers ON Payments.CusNo = Customers.CusNo) LEFT JOIN Jobs ON PayApplied.JobNo = Jobs.JobNo) LEFT JOIN Contacts ON Customers.PayerNo = Contacts.ContactNo) LEFT JOIN Credits ON Payments.PayNo = Credits.PayNo ");
            if (startDate != "" && endDate != "")
            {
                // Jobs is LEFT JOINed, so a row without a matching job has a NULL JobType and
                // passes this filter only through the PayGroup test.
                query += "WHERE (((Payments.Date)>=[@dbDateStart] And (Payments.Date)<=[@dbDateEnd]) AND ((Payments.PaymentSource)=2)) AND (Jobs.JobType = 3 OR Jobs.JobType = 0 OR Payments.PayGroup = 0 OR Payments.PayGroup = 2)";
            }
            else if (transactionId != "")
            {
                // Matches the reference exactly; no pattern matching here, unlike the LIKE used by
                // GetTokenByTransactionId.
                query += "WHERE Payments.Reference = @dbReference";
            }
            else
            {
                // Reached when at least one date is empty and no transactionId was given; this
                // only returns rows with a positive amount and PaymentSource 2.
                query += "WHERE Payments.Amount>0 AND Payments.PaymentSource=2";
                // Clearing both dates keeps the parameter block below in line with the absence of
                // a date clause, even when only one date was supplied.
                startDate = "";
                endDate = "";
            }
            // Grouping on every selected column collapses identical joined rows, acting like
            // DISTINCT. Ordering by Reference puts all rows of one reference next to each other,
            // which the fold below depends on.
            query += " Group By Credits.Amount, Payments.PayNo, Payments.CusNo, Payments.PaidBy, Payments.Date, Payments.Reference, Payments.Surcharge, Payments.Amount, PayApplied.PayNo, PayApplied.JobNo, Jobs.JobID, PayApplied.Amount, Contacts.First, Contacts.Last, Customers.Name Order By Reference";

            // Replaces the empty command created earlier, now bound to the finished query text.
            oleDbCommand = new OleDbCommand(query, conn);

            // OleDb binds parameters by position, not by name, so they must be added in the order
            // their placeholders appear in the query. DateTime.Parse uses the current culture and
            // throws on text it cannot read; the catch then turns that into an error response.
            if (startDate != "" && endDate != "")
            {
                oleDbCommand.Parameters.Add("@dbDateStart", OleDbType.Date).Value = DateTime.Parse(startDate);
                oleDbCommand.Parameters.Add("@dbDateEnd", OleDbType.Date).Value = DateTime.Parse(endDate);
            }
            if(transactionId != "")
            {
                oleDbCommand.Parameters.Add("@dbReference", OleDbType.VarChar).Value = transactionId;
            }

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);
            // Fill opens the closed connection itself and closes it again afterwards, so no
            // explicit Open is needed.
            oleAdapter.Fill(reader);

            string serializedData = string.Empty;
            serializedData = JsonConvert.SerializeObject(reader);



            // With no rows the payments list stays empty and is still returned as a success.
            PlanPayments payments = new PlanPayments();
            payments.payments = new List<PlanPayment>();
            if (reader.Rows.Count > 0)
            {
                PlanPayment payment = new PlanPayment();
                // curId holds the Reference of the payment being built. paymentAdded says whether
                // one exists to flush. rowIndex counts rows so the last row can flush the final
                // payment, since nothing after the loop does.
                string curId = "0";
                bool paymentAdded = false;
                int rowIndex = 0;
                foreach(DataRow paymentRow in reader.Rows)
                {
                    rowIndex++;
                    // Example with references A, A, B: row 1 starts A, row 2 adds an invoice to A,
                    // and row 3 adds A to the list and starts B. Because rowIndex 3 equals the row
                    // count, B is also added.
                    if (curId != paymentRow["Reference"].ToString())
                    {
                        // Flushes the previous payment only after the first group has started, so
                        // the placeholder created before the loop is never added.
                        if (paymentAdded == true)
                        {
                            payments.payments.Add(payment);
                        }
                        payment = new PlanPayment();
                        payment.invoicesPaid = new List<InvoicePaid>();
                        payment.transactionID = paymentRow["Reference"].ToString();
                        payment.customerCode = paymentRow["CusNo"].ToString();
                        // DateTime.Parse of the column text throws when the date is null, because
                        // DBNull gives an empty string.
                        payment.createDate = DateTime.Parse(paymentRow["Date"].ToString());
                        payment.amountDetails = new PlanAmountDetails();
                        payment.amountDetails.paymentAmount = 0;
                        // Runs a separate query against the settings table for every new payment.
                        payment.amountDetails.surchargeName = GetSurchargeName();
                        payment.customerName = paymentRow["Name"].ToString();

                        decimal pAmount = 0;
                        decimal sAmount = 0;
                        decimal prepaidCredit = 0;

                        // TryParse leaves 0 when the text does not parse, so a DBNull amount,
                        // credit or surcharge ends up as 0. These header values are taken from the
                        // first row of the group only.
                        decimal.TryParse(paymentRow["Payments.Amount"].ToString(), out pAmount);
                        decimal.TryParse(paymentRow["Credits.Amount"].ToString(), out prepaidCredit);
                        decimal.TryParse(paymentRow["Surcharge"].ToString(), out sAmount);

                        payment.amountDetails.paymentAmount = pAmount;
                        payment.amountDetails.surchargeAmount = sAmount;

                        curId = paymentRow["Reference"].ToString();

                        InvoicePaid invoicePaid = new InvoicePaid();

                        // pAmount is reused here for this row's applied amount; the payment total
                        // has already been stored.
                        decimal.TryParse(paymentRow["PayApplied.Amount"].ToString(), out pAmount);

                        // A prepaid credit is listed as a pseudo-invoice with id and number
                        // "CREDIT", ahead of the first job entry.
                        if (prepaidCredit > 0)
                        {
                            invoicePaid.invoiceId = "CREDIT";
                            invoicePaid.invoiceNumber = "CREDIT";
                            invoicePaid.paymentAmount = prepaidCredit;
                            payment.invoicesPaid.Add(invoicePaid);
                            // A fresh object is needed so the job entry below does not overwrite
                            // the credit entry already in the list.
                            invoicePaid = new InvoicePaid();
                        }

                        // On the first row of a payment a job entry is added only when its applied
                        // amount is positive; later rows of the same payment are added whatever
                        // their amount.
                        if (pAmount > 0)
                        {
                            invoicePaid.invoiceId = paymentRow["JobID"].ToString();
                            invoicePaid.invoiceNumber = paymentRow["JobNo"].ToString();
                            invoicePaid.paymentAmount = pAmount;
                            payment.invoicesPaid.Add(invoicePaid);
                        }
                        paymentAdded = true;
                        // Adds the payment when its first row is also the last row of the table.
                        if(rowIndex == reader.Rows.Count)
                        {
                            payments.payments.Add(payment);
                        }

                    }
                    else
                    {
                        // A further row of the same reference contributes one more job entry;
                        // credit and header values are not read again.
                        InvoicePaid invoicePaid = new InvoicePaid();
                        decimal pAmount = 0;

                        decimal.TryParse(paymentRow["PayApplied.Amount"].ToString(), out pAmount);
                        invoicePaid.invoiceId = paymentRow["JobID"].ToString();
                        invoicePaid.invoiceNumber = paymentRow["JobNo"].ToString();
                        invoicePaid.paymentAmount = pAmount;
                        payment.invoicesPaid.Add(invoicePaid);

                        // Adds the payment being built once the final row of the table has been
                        // consumed.
                        if(rowIndex == reader.Rows.Count)
                        {
                            payments.payments.Add(payment);
                        }

                    }
                }
            }
            
            // Unlike GetAllPayments, data is a JSON string here rather than the object itself.
            serializedData = JsonConvert.SerializeObject(payments);
            response.isSuccessful = true;
            response.data = serializedData;
            return response;
        }
        catch(Exception ex)
        {
            // On failure code is set to 200, and isSuccessful is not set here, so callers must
            // look at error and the null data.
            response.error = ex.Message;
            response.data = null;
            response.code = 200;
            return response;
        }


    }

    /// <summary>
    /// Builds one query with optional filters: a date range, a payment number, and either a parent
    /// or a customer number. It folds rows into payments keyed by PayNo, with optional filtering
    /// and paging through tableFilterModel. Here data is the PlanPayments object itself, with
    /// paymentCount filled in.
    /// </summary>
    public WebResponse GetAllPayments(string startDate = "", string endDate = "", string customerNo = "", string parentNo = "", string payNo = "", TableFilterModel tableFilterModel = null)
    {
        
        WebResponse response = new WebResponse();
        PlanPayments payments = new PlanPayments();

        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("", conn);

            string query = "";

            int iCustomerNo = 0;
            int iParentNo = 0;
            int iPayNo = 0;

            // A number that fails to parse stays 0, and a value of 0 or below leaves its filter
            // out entirely. For example, customerNo "abc" or "-5" means no customer filter.
            int.TryParse(customerNo, out iCustomerNo);
            int.TryParse(parentNo, out iParentNo);
            int.TryParse(payNo, out iPayNo);

            // The aliases give the reads below unambiguous names: PaymentDate, AmountPaid and
            // CustomerName. Because Customers.Name is aliased, the bare "Name" column is
            // Employees.Name.
            query = String.Format(@"SELECT Credits.Amount, Payments.PayNo, Payments.CusNo, Payments.PaidBy, Payments.Date AS [PaymentDate],Payments.PayGroup, Payments.Reference,Payments.Reference AS [TransactionID], Payments.Reference AS [Check/Ref#], Payments.Surcharge, Payments.Amount AS [AmountPaid], PayApplied.PayNo, PayApplied.JobNo, Jobs.JobID, PayApplied.Amount, Contacts.First, Contacts.Last, Customers.Name AS [CustomerName], Payments.PaymentSource, Employees.Name, PaymentTypes.Name AS [PaymentMethod], Payments.CardType, Customers.ParentNo AS ParentNo, QuickSales.QSaleID
                                          FROM (((((((Payments LEFT JOIN PayApplied ON Payments.PayNo = PayApplied.PayNo) LEFT JOIN Customers ON Payments.CusNo = Customers.CusNo) LEFT JOIN Jobs ON PayApplied.JobNo = Jobs.JobNo) LEFT JOIN Contacts ON Customers.PayerNo = Contacts.ContactNo) LEFT JOIN Credits ON Payments.PayNo = Credits.PayNo) LEFT JOIN PaymentTypes ON Payments.PaidBy = PaymentTypes.No) LEFT JOIN Employees ON Payments.ProcessedBy = Employees.EmpNo) LEFT JOIN QuickSales ON Payments.PayNo = QuickSales.PayNo ");
            if (startDate != "" && endDate != "")
            {
                // Unlike GetPayments, the date-range filter here does not restrict PaymentSource.
                query += "WHERE ((Payments.Date)>=[@dbDateStart] And (Payments.Date)<=[@dbDateEnd]) AND (Jobs.JobType = 3 OR Jobs.JobType = 0 OR Payments.PayGroup = 0 OR Payments.PayGroup = 2)";
            }
            else
            {
                // The always-true condition lets each optional filter below be appended with a
                // leading AND.
                query += "WHERE 1=1";
                startDate = "";
                endDate = "";
            }

            // Clause order here fixes the order parameters must be added below: dates, then PayNo,
            // then ParentNo or CusNo.
            if (iPayNo > 0)
            {
                query += " AND Payments.PayNo = @dbPayNo";
            }

            // parentNo takes precedence: when it is a number above 0, customerNo is ignored.
            if (iParentNo > 0)
            {
                query += " AND Customers.ParentNo = @dbParentNo";
            }
            else if (iCustomerNo > 0)
            {
                query += " AND Customers.CusNo = @dbCustomerNo";
            }

            // Ordering by Reference and then PayNo keeps the rows of one PayNo adjacent.
            query += " Group By Credits.Amount, Payments.PayNo, Payments.PayGroup, Payments.CusNo, Payments.PaidBy, Payments.Date, Payments.Reference, Payments.Surcharge, Payments.Amount, PayApplied.PayNo, PayApplied.JobNo, Jobs.JobID, PayApplied.Amount, Contacts.First, Contacts.Last, Customers.Name,Payments.PaymentSource, PaymentTypes.Name, Employees.Name, Payments.CardType, Customers.ParentNo, QuickSales.QSaleID Order By Reference, Payments.PayNo";

            oleDbCommand = new OleDbCommand(query, conn);

            // Parameters are added in the same order as the clauses above, because OleDb matches
            // them by position. A filter that is not a number above 0 adds neither clause nor parameter.
            if (startDate != "" && endDate != "")
            {
                // DateTime.Parse throws on unreadable date text, which ends in the catch with a
                // null data value.
                oleDbCommand.Parameters.Add("@dbDateStart", OleDbType.Date).Value = DateTime.Parse(startDate);
                oleDbCommand.Parameters.Add("@dbDateEnd", OleDbType.Date).Value = DateTime.Parse(endDate);
            }

            if (iPayNo > 0)
            {
                oleDbCommand.Parameters.Add("@dbPayNo", OleDbType.Integer).Value = iPayNo;
            }

            if (iParentNo > 0)
            {
                oleDbCommand.Parameters.Add("@dbParentNo", OleDbType.Integer).Value = iParentNo;
            }
            else if (iCustomerNo > 0)
            {
                oleDbCommand.Parameters.Add("@dbCustomerNo", OleDbType.Integer).Value = iCustomerNo;
            }

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);
            oleAdapter.Fill(reader);

            IEnumerable<DataRow> pageData = new List<DataRow>();
            // When a filter model is supplied, paymentCount is taken from the first helper's
            // result before the second helper is applied to produce pageData.
            if (tableFilterModel != null)
            {
                var queryData = Functions.LazyLoadDataTable(tableFilterModel, reader);
                payments.paymentCount = queryData.Count;

                pageData = Functions.LazyLoadApplyPaging(tableFilterModel, queryData);
            }
            else
            {
                // Without a filter model all rows are used, and paymentCount is the number of rows
                // returned, counted before grouping.
                pageData = reader.AsEnumerable().ToList();
                payments.paymentCount = (pageData as List<DataRow>).Count;
            }

            payments.payments = new List<PlanPayment>();
            if (pageData.Count() > 0)
            {
                PlanPayment payment = new PlanPayment();
                string curId = "0";
                bool paymentAdded = false;
                int rowIndex = 0;
                foreach (DataRow paymentRow in pageData)
                {
                    rowIndex++;
                    // Grouped by PayNo here, unlike GetPayments which groups by Reference; the query
                    // orders by Reference and then PayNo, so one payment's rows follow each other.
                    if (curId != paymentRow["Payments.PayNo"].ToString())
                    {
                        if (paymentAdded == true)
                        {
                            payments.payments.Add(payment);
                        }
                        payment = new PlanPayment();
                        payment.invoicesPaid = new List<InvoicePaid>();
                        // An empty string means DBNull, mapped to source 0. Otherwise the value is
                        // unboxed as Int32, which throws if the column holds another numeric type.
                        if(paymentRow["PaymentSource"].ToString() == "")
                        {
                            payment.paymentSource = 0;
                        }
                        else
                        {
                            payment.paymentSource = (int)paymentRow["PaymentSource"];
                        }
                        payment.paymentNumber = (int)paymentRow["Payments.PayNo"];
                        // For source 2 the reference is treated as a transaction ID and the card
                        // type as the method. Any other source stores the reference as a check
                        // number and uses the payment type name.
                        if (payment.paymentSource == 2)
                        {
                            payment.transactionID = paymentRow["Reference"].ToString();
                            payment.paymentMethod = paymentRow["CardType"].ToString();
                        }
                        else
                        {
                            payment.checkNumber = paymentRow["Reference"].ToString();
                            payment.paymentMethod = paymentRow["PaymentMethod"].ToString();
                        }
                        // "Name" is the processing employee's name, from the Employees join.
                        payment.enteredBy = paymentRow["Name"].ToString();
                        payment.customerCode = paymentRow["CusNo"].ToString();
                        payment.createDate = DateTime.Parse(paymentRow["PaymentDate"].ToString());
                        payment.amountDetails = new PlanAmountDetails();
                        payment.amountDetails.paymentAmount = 0;
                        payment.amountDetails.surchargeName = GetSurchargeName();
                        payment.customerName = paymentRow["CustomerName"].ToString();
                        payment.parentNo = paymentRow["ParentNo"].ToString();

                        decimal pAmount = 0;
                        decimal sAmount = 0;
                        decimal prepaidCredit = 0;

                        // The payment total comes from the AmountPaid alias, and credit and
                        // surcharge from the first row of the PayNo group.
                        decimal.TryParse(paymentRow["AmountPaid"].ToString(), out pAmount);
                        decimal.TryParse(paymentRow["Credits.Amount"].ToString(), out prepaidCredit);
                        decimal.TryParse(paymentRow["Surcharge"].ToString(), out sAmount);

                        payment.amountDetails.paymentAmount = pAmount;
                        payment.amountDetails.surchargeAmount = sAmount;

                        curId = paymentRow["Payments.PayNo"].ToString();

                        InvoicePaid invoicePaid = new InvoicePaid();

                        decimal appliedAmount = 0;
                        // Kept separate from pAmount because the quick sale branch below needs the
                        // payment total, not the applied amount.
                        decimal.TryParse(paymentRow["PayApplied.Amount"].ToString(), out appliedAmount);

                        if (prepaidCredit > 0)
                        {
                            invoicePaid.invoiceId = "CREDIT";
                            invoicePaid.invoiceNumber = "CREDIT";
                            invoicePaid.paymentAmount = prepaidCredit;
                            payment.invoicesPaid.Add(invoicePaid);
                            invoicePaid = new InvoicePaid();
                        }

                        // PayGroup is unboxed as a byte. A nonzero group yields a job entry with
                        // the applied amount, even when that is 0. Group 0 yields a single quick
                        // sale entry carrying the whole payment amount.
                        if ((byte)paymentRow["PayGroup"] != (byte)0)
                        {
                            invoicePaid.invoiceId = paymentRow["JobID"].ToString();
                            invoicePaid.invoiceNumber = paymentRow["JobNo"].ToString();
                            invoicePaid.paymentAmount = appliedAmount;
                            payment.invoicesPaid.Add(invoicePaid);
                        }else
                        {
                            invoicePaid.invoiceId = paymentRow["QSaleID"].ToString();
                            invoicePaid.invoiceNumber = "Quick Sale";
                            invoicePaid.paymentAmount = pAmount;
                            payment.invoicesPaid.Add(invoicePaid);
                        }
                        paymentAdded = true;
                        // Adds the payment when its first row is the last row of pageData.
                        if (rowIndex == pageData.Count())
                        {
                            payments.payments.Add(payment);
                        }

                    }
                    else
                    {
                        // Further rows of the same PayNo are recorded as job entries, whatever
                        // PayGroup is.
                        InvoicePaid invoicePaid = new InvoicePaid();
                        decimal pAmount = 0;

                        decimal.TryParse(paymentRow["PayApplied.Amount"].ToString(), out pAmount);
                        invoicePaid.invoiceId = paymentRow["JobID"].ToString();
                        invoicePaid.invoiceNumber = paymentRow["JobNo"].ToString();
                        invoicePaid.paymentAmount = pAmount;
                        payment.invoicesPaid.Add(invoicePaid);

                        if (rowIndex == pageData.Count())
                        {
                            payments.payments.Add(payment);
                        }

                    }
                }
            }

            response.isSuccessful = true;
            // The object is stored unserialized; turning it into JSON is left to the caller.
            response.data = payments;
            return response;
        }
        catch (Exception ex)
        {
            // The payments object built so far is discarded, and data is null on failure.
            response.error = ex.Message;
            response.data = null;
            response.code = 200;
            return response;
        }


    }

    /// <summary>
    /// Returns the card and ACH surcharge settings. The global ElsaVexPay row is used unless the
    /// customer has ProgramFee set, in which case the customer's CC and ACH options and values are
    /// used. The name and enabled flags always come from the global row.
    /// </summary>
    public WebResponse GetSurchargeDetails(string cusNo = "")
    {
        WebResponse response = new WebResponse();
        SurchargeDetailModel surchargeDetails = new SurchargeDetailModel();
        // One connection serves both commands; each Fill opens and closes it.
        OleDbConnection conn = new OleDbConnection(db.GetConnectionString());

        bool useProgramFee = false;

        try
        {
            DataTable reader = new DataTable();
            DataTable readerCust = new DataTable();
            // All rows are read, but only the first row of ElsaVexPay is ever used.
            OleDbCommand oleDbCommand = new OleDbCommand("SELECT * FROM ElsaVexPay", conn);
            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);
            int rowCount = oleAdapter.Fill(reader);
            int rowCountCust = 0;

            // An empty cusNo or "0" skips the customer lookup, so the global settings apply.
            if (cusNo != "" && cusNo != "0")
            {
                string readerCustQuery = @"SELECT * FROM Customers WHERE CusNo = @dbCusNo";
                using (OleDbCommand readerCustCommand = new OleDbCommand(readerCustQuery, conn))
                {
                    // The customer number is passed as a string, so the provider sends it as text
                    // to compare with CusNo.
                    readerCustCommand.Parameters.AddWithValue("@dbCusNo", cusNo);
                    using (oleAdapter = new OleDbDataAdapter(readerCustCommand))
                    {
                        rowCountCust = oleAdapter.Fill(readerCust);
                        if (rowCountCust > 0)
                        {
                            // ProgramFee is unboxed as a byte; any nonzero value switches to the
                            // customer's own CC and ACH settings. Only the first matching customer
                            // row is read.
                            useProgramFee = ((byte)readerCust.Rows[0]["ProgramFee"] == (byte)0) ? false : true;
                        }
                    }
                }
                
            }


            if (!useProgramFee)
            {
                if (rowCount > 0)
                {
                    surchargeDetails.surchargeName = reader.Rows[0]["SurchargeName"].ToString();
                    // A type flag of 0 means Percentage and any other value means Amount.
                    surchargeDetails.surchargeRateType = ((byte)reader.Rows[0]["SurchargeType"] == (byte)0) ? "Percentage" : "Amount";
                    surchargeDetails.achSurchargeRateType = ((byte)reader.Rows[0]["SurchargeACHType"] == (byte)0) ? "Percentage" : "Amount";

                    if (surchargeDetails.surchargeRateType == "Percentage")
                    {
                        // The value is unboxed as Int32. Percentage values are divided by 100,
                        // while Amount values pass through as stored.
                        surchargeDetails.surchargeRate = (int)reader.Rows[0]["SurchargeValue"];
                        surchargeDetails.surchargeRate = surchargeDetails.surchargeRate / 100;
                    }
                    else
                    {
                        surchargeDetails.surchargeRate = (int)reader.Rows[0]["SurchargeValue"];
                    }

                    if (surchargeDetails.achSurchargeRateType == "Percentage")
                    {
                        surchargeDetails.achSurchargeRate = (int)reader.Rows[0]["SurchargeACHValue"];
                        surchargeDetails.achSurchargeRate = surchargeDetails.achSurchargeRate / 100;
                    }
                    else
                    {
                        surchargeDetails.achSurchargeRate = (int)reader.Rows[0]["SurchargeACHValue"];
                    }
                    // Any nonzero flag means enabled.
                    surchargeDetails.surchargeEnabled = ((byte)reader.Rows[0]["SurchargeEnabled"] == (byte)0) ? false : true;
                    surchargeDetails.achSurchargeEnabled = ((byte)reader.Rows[0]["SurchargeACHEnabled"] == (byte)0) ? false : true;

                    response.data = Newtonsoft.Json.Linq.JObject.FromObject(surchargeDetails);
                    response.isSuccessful = true;
                    response.code = 200;
                    return response;
                }
                else
                {
                    // Returned when the settings table has no rows; a missing table or column
                    // throws instead and ends in the catch.
                    response.error = "No Settings Table Found";
                    response.data = null;
                    response.code = 200;
                    return response;
                }
            }
            else
            {
                // Reached only when the customer row was found, so rowCountCust is always greater
                // than 0 here. The global table being empty still makes reader.Rows[0] throw.
                if (rowCountCust > 0)
                {
                    surchargeDetails.surchargeName = reader.Rows[0]["SurchargeName"].ToString();
                    // Same 0-means-Percentage rule, applied to the customer's CC_Option and
                    // ACH_Option columns.
                    surchargeDetails.surchargeRateType = ((byte)readerCust.Rows[0]["CC_Option"] == (byte)0) ? "Percentage" : "Amount";
                    surchargeDetails.achSurchargeRateType = ((byte)readerCust.Rows[0]["ACH_Option"] == (byte)0) ? "Percentage" : "Amount";

                    if (surchargeDetails.surchargeRateType == "Percentage")
                    {
                        // The customer's CC_Value and ACH_Value follow the same scaling as the
                        // global values: divided by 100 only for Percentage.
                        surchargeDetails.surchargeRate = (int)readerCust.Rows[0]["CC_Value"];
                        surchargeDetails.surchargeRate = surchargeDetails.surchargeRate / 100;
                    }
                    else
                    {
                        surchargeDetails.surchargeRate = (int)readerCust.Rows[0]["CC_Value"];
                    }

                    if (surchargeDetails.achSurchargeRateType == "Percentage")
                    {
                        surchargeDetails.achSurchargeRate = (int)readerCust.Rows[0]["ACH_Value"];
                        surchargeDetails.achSurchargeRate = surchargeDetails.achSurchargeRate / 100;
                    }
                    else
                    {
                        surchargeDetails.achSurchargeRate = (int)readerCust.Rows[0]["ACH_Value"];
                    }
                    // Enabled flags still come from the global row, so a customer with ProgramFee
                    // cannot switch surcharging on or off.
                    surchargeDetails.surchargeEnabled = ((byte)reader.Rows[0]["SurchargeEnabled"] == (byte)0) ? false : true;
                    surchargeDetails.achSurchargeEnabled = ((byte)reader.Rows[0]["SurchargeACHEnabled"] == (byte)0) ? false : true;

                    response.data = Newtonsoft.Json.Linq.JObject.FromObject(surchargeDetails);
                    response.isSuccessful = true;
                    response.code = 200;
                    return response;
                }
                else
                {
                    response.error = "No Settings Table Found";
                    response.data = null;
                    response.code = 200;
                    return response;
                }
            }
        }
        catch (Exception ex)
        {
            // Covers cast failures too: a column that is DBNull or of another type than the one
            // unboxed throws InvalidCastException.
            response.error = ex.Message;
            response.data = null;
            response.code = 200;
            return response;
        }

    }

    /// <summary>
    /// Looks up the stored payment token, token name, customer name and contact email for a payment
    /// reference. Only the first matching row is used.
    /// </summary>
    public WebResponse GetTokenByTransactionId(string transactionId)
    {
        WebResponse response = new WebResponse();
        ContactTokenModel contactTokenModel = new ContactTokenModel();

        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("", conn);

            string query = "";

            // The token is joined through the payment's TokenId. The customer is reached through
            // the token's contact rather than through Payments.CusNo. LIKE makes % and _ in
            // transactionId act as wildcards; without them the match is effectively exact.
            query = String.Format(@"SELECT Token, Tokens.Name AS TokenName, Customers.Name AS CustomerName, Contacts.Email AS Email FROM ((Payments LEFT JOIN Tokens ON Tokens.TokenId = Payments.TokenId) LEFT JOIN Contacts ON Contacts.ContactNo = Tokens.ContactNo) LEFT JOIN Customers ON Customers.CusNo = Contacts.CusNo WHERE Reference like @dbReference");


            oleDbCommand = new OleDbCommand(query, conn);
            // A null transactionId is sent as DBNull. LIKE NULL matches no row, so the result is
            // "No Token Found".
            oleDbCommand.Parameters.Add("@dbReference", OleDbType.VarChar).Value = (object)transactionId ?? DBNull.Value;

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);

            int reCount = oleAdapter.Fill(reader);

            if(reCount > 0)
            {
                // With several matches the first row is taken, and the query has no ORDER BY to
                // fix which one that is. contactName comes from the token's own Name column.
                contactTokenModel.contactName = reader.Rows[0]["TokenName"].ToString();
                contactTokenModel.customerName = reader.Rows[0]["CustomerName"].ToString();
                contactTokenModel.token = reader.Rows[0]["Token"].ToString();
                contactTokenModel.email = reader.Rows[0]["Email"].ToString();

                // code is not set on success, only on the failure paths.
                response.isSuccessful = true;
                response.data = Newtonsoft.Json.Linq.JObject.FromObject(contactTokenModel);
            }
            else
            {
                response.error = "No Token Found";
                response.data = null;
                response.code = 200;
                return response;
            }


        }
        catch (Exception ex)
        {
            response.error = ex.Message;
            response.data = null;
            response.code = 200;
            return response;
        }

        return response;
    }

    /// <summary>
    /// Returns the SurchargeName of the first ElsaVexPay row. The payment folds call it once per
    /// new payment.
    /// </summary>
    public string GetSurchargeName()
    {
        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("SELECT * FROM ElsaVexPay", conn);

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);
            oleAdapter.Fill(reader);
            // An empty table makes Rows[0] throw, which the catch turns into an empty name.
            return reader.Rows[0]["SurchargeName"].ToString();
        }
        catch(Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Lists every payment term with its number, name, days and accounting ID.
    /// </summary>
    public WebResponse GetPaymentTerms()
    {
        WebResponse response = new WebResponse();

        PaymentTerms paymentTerms = new PaymentTerms();
        paymentTerms.paymentTerms = new List<PaymentTerm>();

        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("", conn);

            string query = "";

            // A term appears once per customer whose AccountingID matches, and once with null
            // customer columns when none does.
            query = String.Format(@"SELECT Terms.[No] AS [TermsNumber],Terms.[Name] AS [TermsName],Terms.[Days] AS [PaymentDays], Terms.AccountingID, Customers.AccountingSyncToken FROM [Terms] LEFT JOIN Customers ON Terms.AccountingID = Customers.AccountingID");

            // The query is set on the command created above instead of building a new one.
            oleDbCommand.CommandText = query;

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);

            int readerCount = oleAdapter.Fill(reader);

            for(int i = 0; readerCount > i; i++)
            {
                PaymentTerm paymentTerm = new PaymentTerm();

                // Number and days are unboxed as bytes, so DBNull or a wider numeric type throws
                // and the whole list fails.
                paymentTerm.termsNumber = (byte)reader.Rows[i]["TermsNumber"];
                paymentTerm.termsName = reader.Rows[i]["TermsName"].ToString();
                paymentTerm.paymentDays = (byte)reader.Rows[i]["PaymentDays"];

                // A null AccountingID becomes an empty string.
                paymentTerm.accountingId = reader.Rows[i]["AccountingID"].ToString();

                paymentTerms.paymentTerms.Add(paymentTerm);
            }


            response.isSuccessful = true;
            response.data = Newtonsoft.Json.Linq.JObject.FromObject(paymentTerms);


            return response;
        }
        catch(Exception ex)
        {
            // Unlike most failure paths in this class, code is left unset here.
            response.error = ex.Message;
            response.data = null;
            return response;
        }

    }

    /// <summary>
    /// Maps every row of the Taxes table to a Tax model, converting flags to booleans and scaling
    /// the percentage.
    /// </summary>
    public WebResponse GetTaxes()
    {
        WebResponse response = new WebResponse();

        Taxes taxes = new Taxes();
        taxes.taxes = new List<Tax>();

        try
        {
            DataTable reader = new DataTable();

            OleDbConnection conn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand oleDbCommand = new OleDbCommand("", conn);

            string query = "";

            query = String.Format(@"SELECT * FROM [Taxes]");

            oleDbCommand.CommandText = query;

            OleDbDataAdapter oleAdapter = new OleDbDataAdapter(oleDbCommand);

            oleAdapter.Fill(reader);
            
            foreach (DataRow row in reader.Rows)
            {
                // Unboxed as Int32 and widened to decimal, so the division below keeps fractions:
                // a stored 62500 gives 6.25.
                decimal rowPercent = (int)row["TaxPercent"];

                Tax taxRow = new Tax();
                // No and Sort are unboxed as Int16 and Type as a byte; another stored type or
                // DBNull throws.
                taxRow.no = (short)row["No"];
                taxRow.name = (row["Name"].ToString());
                taxRow.taxPercent = (rowPercent)/10000;
                // Any nonzero byte counts as true.
                taxRow.taxShipping = ((byte)row["TaxShipping"] == 0) ? false:true;
                taxRow.roundUp = ((byte)row["RoundUp"] == 0) ? false : true;
                taxRow.type = (byte)row["Type"];
                taxRow.sort = (short)row["Sort"];
                taxRow.taxPostage = ((byte)row["TaxPostage"] == 0) ? false : true;
                taxRow.taxAgency = row["TaxAgency"].ToString();

                taxRow.accountingId = row["AccountingID"].ToString();

                taxes.taxes.Add(taxRow);
            }


            response.isSuccessful = true;
            response.data = Newtonsoft.Json.Linq.JObject.FromObject(taxes);
            return response;
        }
        catch(Exception ex)
        {
            response.error = ex.Message;
            response.data = null;
            return response;
        }
    }


    /// <summary>
    /// Sets Terms.AccountingID for one term number. It reports "Terms not found" when no row was
    /// updated, and puts the message text in data.
    /// </summary>
    public WebResponse UpdateQBAccountingId(string QBAccountingID, int TermsNo)
    {
        WebResponse response = new WebResponse();

        try
        {
            // The using block disposes the connection even when ExecuteNonQuery throws.
            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand oleDbCommand = new OleDbCommand("UPDATE [Terms] " +
                                                            "SET [AccountingID] = @DbAccountingId " + 
                                                            "WHERE [No] = @DbNo" , conn);
                // Added in the same order as the placeholders, SET before WHERE, because OleDb
                // matches parameters by position.
                oleDbCommand.Parameters.Add("@DbAccountingId", OleDbType.VarChar).Value = QBAccountingID;
                oleDbCommand.Parameters.Add("@DbNo", OleDbType.Integer).Value = TermsNo;


                // ExecuteNonQuery needs an open connection, unlike Fill, so it is opened
                // explicitly here.
                conn.Open();
                int rowsAffected = oleDbCommand.ExecuteNonQuery();
                conn.Close();

                //NO ROWS AFFECTED
                if (rowsAffected < 1)
                {
                    // isSuccessful is not set on this path; data carries the message with the term
                    // number.
                    response.error = "Terms not found";
                    response.data = "No Terms found for Term No: "+TermsNo.ToString();
                    return response;
                }
            }

            // Reached only when at least one row was updated.
            response.error = "";
            response.data = "Terms Accounting ID Updated Successfully";
            response.isSuccessful = true;
            return response;
        }
        catch (Exception ex)
        {
            // data carries a message saying the update may not have happened.
            response.error = ex.Message;
            response.data = "An Error has occured, Terms Accounting ID may not have been updated";
            return response;
        }
    }


    /// <summary>
    /// Same flow as UpdateQBAccountingId, applied to the Taxes table and keyed by tax number.
    /// </summary>
    public WebResponse UpdateTaxesQBAccountingId(string QBAccountingID, int TaxNo)
    {
        WebResponse response = new WebResponse();

        try
        {
            // The using block disposes the connection even when the update throws.
            using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
            {
                OleDbCommand oleDbCommand = new OleDbCommand("UPDATE [Taxes] " +
                                                            "SET [AccountingID] = @DbAccountingId " +
                                                            "WHERE [No] = @DbNo", conn);
                oleDbCommand.Parameters.Add("@DbAccountingId", OleDbType.VarChar).Value = QBAccountingID;
                oleDbCommand.Parameters.Add("@DbNo", OleDbType.Integer).Value = TaxNo;


                conn.Open();
                int rowsAffected = oleDbCommand.ExecuteNonQuery();
                conn.Close();

                //NO ROWS AFFECTED
                if (rowsAffected < 1)
                {
                    // No row had this tax number, so nothing changed; isSuccessful is not set on
                    // this path.
                    response.error = "Tax not found";
                    response.data = "No Tax found for Tax No: " + TaxNo.ToString();
                    return response;
                }
            }

            response.error = "";
            response.data = "Taxes Accounting ID Updated Successfully";
            response.isSuccessful = true;
            return response;
        }
        catch (Exception ex)
        {
            response.error = ex.Message;
            response.data = "An Error has occured, Taxes Accounting ID may not have been updated";
            return response;
        }
    }


}
