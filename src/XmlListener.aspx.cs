/*
 * Accepts a cXML order request posted in the body and creates a job from it. The header's shared
 * secret is compared with a stored key, or the check is bypassed, depending on a stored version
 * value. On a match the job is added and repriced, and the request is saved under the new job
 * number. Every path ends in a cXML reply carrying a status, the new job number and the order's
 * link ID, with "Failed" for both when no order was created.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Xml.Linq;

public partial class XmlListener : System.Web.UI.Page, IHttpHandler
{
    private static bool orderAddLock = false;
    /// <summary>
    /// Static, so the lock is shared by every request in this process.
    /// </summary>
    private static readonly object Lock = new object();

    protected async void Page_Load(object sender, EventArgs e)
    {
        // HandleRequest contains no await, so it completes synchronously inside Page_Load.
        await HandleRequest();
    }

    public async Task HandleRequest()
    {
        if (!IsPostBack)
        {
            if (!WebUser.CanXML()) { return; }

            string jobRequestPath = Files.JobRequestPath();
            // Starts as the response's current code and description. It is replaced on a secret
            // mismatch or an exception.
            string status = string.Format("<Status code=\"{0}\" text=\"{1}\" />", Response.StatusCode, Response.StatusDescription);
            string logInfo = "";
            string newJobNo = "";
            string jobLinkId = "";
            OrderRequestResponse orderResponse = new OrderRequestResponse();
            DataXml dataXml = new DataXml();
            DataBase db = new DataBase();

            try
            {
                XDocument request = new XDocument();
                StreamReader reader = new StreamReader(Request.InputStream);
                string requestContent = reader.ReadToEnd();
                HttpUtility.UrlDecode(requestContent);
                request = XDocument.Load(XmlReader.Create(new StringReader(requestContent), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true }));

                XElement orderHeader = dataXml.GetElement(request, "OrderRequestHeader", "cXML");
                jobLinkId = dataXml.GetAttrVal(orderHeader, "orderID");
                // The orderID attribute is preferred, and the ID element is the fallback.
                if (jobLinkId == "")
                {
                    jobLinkId = dataXml.GetElemVal(orderHeader, "ID");
                }
                XElement header = dataXml.GetElement(request, "Header", "cXML");

                string alertText = "";
                double version = 0;
                DataTable dtAlerts = db.GetDataTable("SELECT * FROM CustomerAlerts", "dataset");
                // The first alert of type 99 supplies the version. With no such alert, version
                // stays 0, and non-numeric alert text throws into the catch below.
                foreach (DataRow alertRow in dtAlerts.Rows)
                {
                    if (alertRow["AlertType"].ToString() == "99")
                    {
                        alertText = alertRow["AlertText"].ToString();
                        version = Convert.ToDouble(alertText);
                        break;
                    }
                }

                string sharedSecret = dataXml.GetElemVal(header, "Sender|Credential|SharedSecret");
                string secretKey = "";
                // Below this value both strings are blanked, so the comparison below matches and
                // any sent secret is accepted.
                if (version < 2019)
                {
                    sharedSecret = "";
                    secretKey = "";
                }
                else
                {
                    DataTable dtWeb2Print = db.GetDataTable("SELECT * FROM Web2Print", "dataset");
                    // Only the first Web2Print row is read.
                    DataRow rowData = dtWeb2Print.Rows[0];
                    secretKey = rowData["SecretKey"].ToString();
                    if (secretKey == "")
                    {
                        secretKey = null; // no key stored: no secret matches
                    }
                }

                if (sharedSecret != secretKey)
                {
                    status = string.Format("<Status code=\"{0}\" text=\"{1}\" />", 401, "Invalid Shared Secret");
                    newJobNo = "Failed";
                }
                else
                {
                    // Adding, repricing and saving the file stay together under the lock, so
                    // concurrent orders in this process do not interleave.
                    lock (Lock)
                    {
                        orderResponse = dataXml.AddJobFromXML(request, WebConfig.GetNewJobType(), Files.JobDocumentPath(), WebConfig.GetDefCSRNo(), newJobNo, logInfo);
                        int newJobId = orderResponse.newJobId;
                        newJobNo = orderResponse.newJobNo;
                        logInfo = orderResponse.logInfo;
                        ItemPrice ip = new ItemPrice();
                        ip.RepriceJob(newJobId, true);
                        // The saved copy is named after the new job number plus ".xml".
                        request.Save(Path.Combine(jobRequestPath, newJobNo + ".xml"));
                    }
                }
            }
            catch (Exception ex)
            {
                newJobNo = "Failed";
                logInfo = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                    ex.Message, ex.TargetSite, "", "", "", "", "", "");
                // The message is escaped because it goes inside an XML attribute.
                status = string.Format("<Status code=\"{0}\" text=\"{1}\" />", 500, System.Security.SecurityElement.Escape(ex.Message));
            }

            Files.WriteReqLog(logInfo, Request);
            if (newJobNo == "Failed")
            {
                // A failed order reports "Failed" as the link ID as well.
                jobLinkId = "Failed";
            }

            string payloadId = "PlanWeb";
            string timestamp = DateTime.Now.ToString();
            string planJobTag = dataXml.FormatTag("PlanJobID", newJobNo);
            string responseXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><!DOCTYPE cXML SYSTEM \"http://xml.cXML.org/schemas/cXML/1.1.009/cXML.dtd\"><cXML payloadID=\""
                + payloadId + "\" xml:lang=\"en-US\" timestamp=\"" + timestamp + "\"><Response>"
                + status + planJobTag + "<JobLinkID>" + jobLinkId + "</JobLinkID></Response></cXML>";
            Response.ContentType = "text/xml";
            Response.Write(responseXml);
        }
    }
}
