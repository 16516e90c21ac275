using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Linq;
using System.Net.Mail;

public partial class Listener : System.Web.UI.Page
{
    protected void Page_Init(object sender, EventArgs e)
    {
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            string contentLength = Request.Params["HTTP_CONTENT_LENGTH"];
            string contentType = Request.Params["HTTP_CONTENT_TYPE"];
            int contentLen = Functions.ToInt(contentLength);
            DataBase db = new DataBase();

            // The XML path is taken only when the declared length is positive and the content type
            // mentions xml, for example text/xml or application/xml.
            if (contentLen > 0 && contentType.ToLower().Contains("xml"))
            {
                try
                {
                    XDocument request = new XDocument();
                    // DTDs are ignored and no resolver is set, so external DTDs and entities are
                    // not fetched while parsing.
                    request = XDocument.Load(XmlReader.Create(Request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true }));
                    XElement xPlanWeb = request.Element("MyPlanWeb");
                    if (xPlanWeb != null)
                    {
                        UpdatePlanWebPP(xPlanWeb);
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(string.Format("\t{0}\t{1}", ex.Message, ex.TargetSite));
                    // A parse or update error ends the request here, with the message as the
                    // reply.
                    Response.Write("PW_ERROR: " + ex.Message);
                    return;
                }
            }

            // Also reached after a successful XML update, because that path does not return.
            if (!WebUser.CanXML())
            {
                Response.Write("PW_WEBUSER_CANNOT_DO");
                return;
            }

            if (Request.UrlReferrer == null)
            {
                Response.Write("PW_MISSING_REFERRER");
                return;
            }

            NameValueCollection qsCol = Request.QueryString;
            // A request with no query string gets an empty reply.
            if (qsCol.Count > 0)
            {
                bool localReferrer = Request.UrlReferrer.ToString().Contains("localhost");
                Request.ValidateInput(); // validates all input for Dangerous input.
                string email = WebPage.GetRequest(qsCol, "email");
                string pswd = WebPage.GetRequest(qsCol, "pswd");
                string todo = WebPage.GetRequest(qsCol, "todo");
                string sType = WebPage.GetRequest(qsCol, "type");
                string jobNo = WebPage.GetRequest(qsCol, "jobno");
                string newQty = WebPage.GetRequest(qsCol, "quantity");
                bool bAsHtml = WebPage.GetRequest(qsCol, "html") == "html";
                string sNewSheets = WebPage.GetRequest(qsCol, "sheets");

                int cusNo = 0;
                int contactNo = 0;
                int nJobType = db.JobTypeNo(sType);

                int jobId = 0;
                int itemId = 0;
                int versId = 0;
                // Fills jobId, itemId and versId by ref from the "jobno" value. The GetJob case
                // uses jobId.
                int nItemNo = db.ParseJobItemNo(jobNo, ref jobId, ref itemId, ref versId, nJobType);

                // Without an email, cusNo and contactNo stay 0, and the list and job queries
                // receive those zeros.
                if (email != "")
                {
                    DataTable dt = new DataTable("dataset");
                    using (OleDbConnection conn = new OleDbConnection(db.GetConnectionString()))
                    {
                        OleDbCommand cmd = new OleDbCommand("SELECT CusNo, ContactNo FROM Contacts WHERE Email = @Email AND [Password] = @Password", conn);
                        cmd.Parameters.Add("@Email", OleDbType.VarChar).Value = email;
                        cmd.Parameters.Add("@Password", OleDbType.VarChar).Value = pswd;
                        new OleDbDataAdapter(cmd).Fill(dt);
                    }
                    if (dt.Rows.Count > 0)
                    {
                        cusNo = Functions.GetCellI(dt, "CusNo", 0);
                        contactNo = Functions.GetCellI(dt, "ContactNo", 0);
                    }
                    else if (localReferrer)
                    {
                        cusNo = Functions.ToInt(email);
                        contactNo = Functions.ToInt(pswd);
                    }
                }

                // Eight tab-prefixed columns: the email, the raw query string and six empty
                // columns.
                string info = string.Format("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                    email, Request.QueryString, "", "", "", "", "", "");

                Files.WriteReqLog(info, Request);

                DataTable dtRes = null;
                string asRes = "PW_ERROR_TODO_UNKNOWN";
                DataXml dataXml = new DataXml();

                switch (todo)
                {
                    case "GetPlanWebInfo":
                        {
                            asRes = dataXml.FormatTag("PlanWeb", WebPage.GetVersionInfo());
                            asRes += dataXml.FormatTag("PlanWin.pp", WebUser.PlanWinInfo());
                            asRes += dataXml.FormatTag("PlanWeb.pp", WebUser.PlanWebInfo());
                            break;
                        }
                    case "GetJobList":
                        {
                            dtRes = db.GetCusJobList(cusNo, nJobType, true);
                            asRes = dataXml.ToXml(dtRes);
                            break;
                        }
                    case "GetItemList":
                        {
                            dtRes = db.GetItemList(WebPage.GetJobFilter(nJobType, 0, cusNo, contactNo), true, false);
                            asRes = dataXml.ToXmlList(dtRes, "Job", 0, "Item", 1, "Title is optional");
                            break;
                        }
                    case "GetJob":
                        {
                            // A customer number of 0 passes job ID 0 instead of looking one up.
                            asRes = dataXml.JobToXml(cusNo == 0 ? 0 : db.GetJobID(nJobType, jobId, cusNo), true, true);
                            break;
                        }
                    case "GetItemPrice":
                        {
                            asRes = GetPrice(jobNo, newQty, sType, sNewSheets);
                            break;
                        }
                }

                // Only the two list cases set dtRes, so the "html" flag affects GetJobList and
                // GetItemList only.
                if (bAsHtml && dtRes != null)
                {
                    asRes = Functions.ToHtmlTable(dtRes);
                }

                Response.Write(asRes);
            }
        }
    }

    /// <summary>
    /// Builds the price list for one job item through ItemPrice and returns the whole DataSet
    /// serialized as XML. The defaults apply when quantity, type or sheets are omitted.
    /// </summary>
    protected string GetPrice(string sJobItemNo, string sNewQty = "", string sJobType = "Template", string sSheets = "0")
    {
        ItemPrice ip = new ItemPrice();
        DataSet dsTemp = ip.GetPriceList(sJobType, sJobItemNo, sNewQty, sSheets);
        return dsTemp.GetXml();
    }

    /// <summary>
    /// Copies user number, permission value, merchant IDs and end date from the posted element into
    /// a PlanWebPP. The raw element is logged first. The reply joins the write result, the recheck
    /// errors and both info strings with &lt;br/&gt; separators.
    /// </summary>
    protected void UpdatePlanWebPP(XElement XElem)
    {
        DataXml ex = new DataXml();
        PlanWebPP PP = new PlanWebPP();
        PP.UserNo = ex.GetElemValI(XElem, "UserNo");
        PP.CanDo = ex.GetElemValI(XElem, "CanDo");
        PP.MerchantIds = ex.GetElemVal(XElem, "MerchantIds");
        Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + XElem.ToString(), "_PlanWebUpdate");
        string s = ex.GetElemVal(XElem, "DateEnd");
        DateTime dt;
        System.Globalization.CultureInfo provider = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
        System.Globalization.DateTimeStyles styles = System.Globalization.DateTimeStyles.None;
        // DateEnd is parsed with en-US rules, so "03/04" means March 4. When parsing fails, Ticks
        // keeps its default.
        if (DateTime.TryParse(s, provider, styles, out dt))
        {
            PP.Ticks = dt.Ticks;
        }
        WebUser.ReadPlanWin();
        int nPlanWinUserNo = WebUser.PlanWinUserNo();
        // The new settings are written only when the posted user number equals the one from the
        // stored PlanWin data.
        if (nPlanWinUserNo == PP.UserNo)
        {
            Response.Write(WebUser.WritePlanWeb(PP));
            WebUser.CheckPlanWebPP(4, true);
            Response.Write("<br/>PlanWeb.pp: " + WebUser.WebPPErrorInfo("<br/>") + WebUser.PlanWebInfo());
        }
        else
        {
            // On a mismatch nothing is written, but the current PlanWin info below is still
            // returned.
            Response.Write("Did not update the file. User numbers don't match!");
        }
        Response.Write("<br/>PlanWin.pp:  " + WebUser.PlanWinInfo());
    }
}
