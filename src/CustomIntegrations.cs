/*
 * Pulls shipped or received jobs for a date range from an OLE DB database and returns them as
 * JSON. Each job carries its customer, buyer contact, sales and CSR names, and the customer's
 * default payer and buyer. The one method builds a SELECT over six joins, picks a WHERE clause
 * from the job type, binds the two dates, fills a DataTable and copies each row into a job object
 * on the response list. The response goes into a WebResponse as a JObject, and any exception
 * becomes an error result instead of propagating.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Web;
using Newtonsoft.Json;

public class CustomIntegrations
{
    /// <summary>
    /// Supplies the connection string; it is created once per instance and reused by every call.
    /// </summary>
    DataBase db = new DataBase();
    public CustomIntegrations()
    {
    }
    /// <summary>
    /// Both dates are parsed with DateTime.Parse, and only when neither is empty. jobType is
    /// matched as text: "0", "1" and "3" each pick one type, and anything else, including the empty
    /// default, uses the combined type 3 or type 0 filter.
    /// </summary>
    public WebResponse GetLoyaltyLoopData(string startDate = "", string endDate = "",string jobType="")
    {
        WebResponse Result = new WebResponse();
        LoyaltyLoopModel.LoyaltyLoopResponse response = new LoyaltyLoopModel.LoyaltyLoopResponse();
        response.jobs = new List<LoyaltyLoopModel.job>();
        try
        {
            DataTable res = new DataTable();
            OleDbConnection cn = new OleDbConnection(db.GetConnectionString());
            OleDbCommand cmd = new OleDbCommand("");
            cmd.Connection = cn;

            string qry = "";
            // Location turns the zero-based store index into a label, so location 0 reads "Store
            // 1". Total adds the five money columns, e.g. 100 + 0 + 10 + 2 + 8 = 120. Contacts and
            // Employees are joined again under aliases, so column names that repeat across tables
            // come back prefixed with their table.
            qry = string.Format(@"SELECT Jobs.JobType, LastJobType.Name, Jobs.FromJobNo, Jobs.Title, Jobs.JobNo,Jobs.DateIn, Jobs.DateShipped, Customers.Name, Customers.Address, Customers.Address2, Customers.City, Customers.State, Customers.Zip, Contacts.Email, Contacts.Title, Contacts.First, Contacts.Last, Contacts.Phone, Contacts.Phone2, Contacts.Cell, Contacts.Fax,DefaultPayer.First, DefaultPayer.Last, DefaultPayer.Phone, DefaultPayer.Email, DefaultBuyer.First, DefaultBuyer.Last, DefaultBuyer.Phone, DefaultBuyer.Email, Employees.Name AS [SalesRep], Employees_1.Name AS CSR, ('Store ' & (jobs.location+1)) AS Location, Jobs.CusNo, Contacts.ContactNo, ([Jobs].[Subtotal] + [Jobs].[discount] + [Jobs].[Shipping] + [Jobs].[postage] + [Jobs].[tax]) AS Total
                                            FROM ((((((Jobs INNER JOIN Customers ON Jobs.CusNo = Customers.CusNo) INNER JOIN Contacts ON Jobs.BuyerNo = Contacts.ContactNo) LEFT JOIN Employees ON Jobs.SRepNo = Employees.EmpNo) LEFT JOIN Employees AS Employees_1 ON Jobs.CSRNo = Employees_1.EmpNo) LEFT JOIN Contacts AS DefaultPayer ON Customers.PayerNo = DefaultPayer.ContactNo) LEFT JOIN Contacts AS DefaultBuyer ON Customers.BuyerNo = DefaultBuyer.ContactNo) LEFT JOIN JobTypes AS LastJobType ON Jobs.FromJobType = LastJobType.JobType ");
            string whereClause ="";
            switch(jobType){
                case "": 
                    // Types 3 and 0 are both matched on DateShipped, and the date range is
                    // repeated in each OR branch.
                    whereClause = @"WHERE (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=3)) OR (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=0))";
                    break;
                case "0":
                    whereClause = @"WHERE (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=0))";
                    break;
                case "1":
                    // Type 1 is the only type filtered on DateIn instead of DateShipped.
                    whereClause=@"WHERE (((Jobs.DateIn) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=1))";
                    break;
                case "3":
                    whereClause = @"WHERE (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=3))";
                    break;
                default:
                    whereClause = @"WHERE (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=3)) OR (((Jobs.DateShipped) Between @dbStartDate And @dbEndDate) AND ((Jobs.JobType)=0))";
                    break;
            }
            qry = qry +" "+ whereClause +" ORDER BY Customers.Name, Contacts.First";

            cmd = new OleDbCommand(qry, cn);

            // OleDbCommand binds parameters by position, not by name, so the start value must be
            // added before the end value.
            if (startDate != "" && endDate != "")
            {
                cmd.Parameters.Add("@dbDateStart", OleDbType.Date).Value = DateTime.Parse(startDate);
                cmd.Parameters.Add("@dbDateEnd", OleDbType.Date).Value = DateTime.Parse(endDate);
            }
            OleDbDataAdapter da = new OleDbDataAdapter(cmd);
            // Fill returns the number of rows added, which becomes jobCount.
            response.jobCount = da.Fill(res);
            foreach (DataRow dr in res.Rows)
            {
                LoyaltyLoopModel.job job = new LoyaltyLoopModel.job();
                job.jobTitle = dr["Jobs.Title"].ToString();
                // These direct casts unbox and need the exact column type. A DBNull or a different
                // type throws, and the catch then discards every job read so far.
                job.jobNumber = (int)dr["JobNo"];
                job.jobType = (byte)dr["JobType"];
                // When the left join finds no job type, the name is empty and the result reads " -
                // 1234".
                job.fromJob = dr["LastJobType.Name"].ToString() +" - "+ (int)dr["FromJobNo"];
                job.dateIn = dr["DateIn"].ToString();
                job.dateShipped = dr["DateShipped"].ToString();
                job.companyName = dr["Customers.Name"].ToString();
                job.address = dr["Address"].ToString();
                job.address2 = dr["Address2"].ToString();
                job.city = dr["City"].ToString();
                job.state = dr["State"].ToString();
                job.zip = dr["Zip"].ToString();
                job.email = dr["Contacts.Email"].ToString();
                job.title = dr["Contacts.Title"].ToString();
                job.first = dr["Contacts.First"].ToString();
                job.last = dr["Contacts.Last"].ToString();
                job.phone = dr["Contacts.Phone"].ToString();
                job.phone2 = dr["Phone2"].ToString();
                job.cell = dr["Cell"].ToString();
                job.fax = dr["Fax"].ToString();
                job.csr = dr["CSR"].ToString();
                job.salesRep = dr["SalesRep"].ToString();
                job.location = dr["location"].ToString();
                job.cusNo = (int)dr["CusNo"];
                job.contactNo = (int)dr["contactNo"];
                job.total = (decimal)dr["total"];
                // Both default contacts come from left joins, so missing ones become empty strings
                // through ToString.
                job.defaultBuyer = new LoyaltyLoopModel.DefaultContact();
                job.defaultBuyer.first = dr["DefaultBuyer.First"].ToString();
                job.defaultBuyer.last = dr["DefaultBuyer.Last"].ToString();
                job.defaultBuyer.email = dr["DefaultBuyer.Email"].ToString();
                job.defaultBuyer.phone = dr["DefaultBuyer.Phone"].ToString();
                job.defaultPayer = new LoyaltyLoopModel.DefaultContact();
                job.defaultPayer.first = dr["DefaultPayer.First"].ToString();
                job.defaultPayer.last = dr["DefaultPayer.Last"].ToString();
                job.defaultPayer.email = dr["DefaultPayer.Email"].ToString();
                job.defaultPayer.phone = dr["DefaultPayer.Phone"].ToString();
                response.jobs.Add(job);
            }
            Result.data = JObject.FromObject(response);
            Result.isSuccessful = true;
        }
        catch (Exception ex)
        {
            // On failure only the message is kept. isSuccessful is not set here, and code is set
            // to 200.
            Result.error = ex.Message;
            Result.data = null;
            Result.code = 200;
        }

        return Result;
    }
}
