/*
 * Takes a POSTed payment notification whose body is URL-encoded JSON, possibly prefixed with
 * "json=", and marks an invoice paid. The body is decoded and parsed. The merchant ID must be one
 * the web user allows, and the invoice number and gateway transaction ID must be present. Only
 * then is the database asked to record the payment. Failures are logged to the same webhook log
 * and answered with status 400 or 500.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.UI;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

public partial class ElsaVexPayListener : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!WebUser.CanXML()) { return; }
        if (Request.HttpMethod == "POST")
        {
            DataBase db = new DataBase();

            string requestContent = string.Empty;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Request.InputStream))
            {
                // Rewinds the stream so the whole body is read even if it was consumed earlier.
                Request.InputStream.Position = 0;
                requestContent = reader.ReadToEnd();
            }
            string parsedRequest = "";
            JObject JsonObject = new JObject();
            try
            {
                parsedRequest = Server.UrlDecode(requestContent);
                if (parsedRequest.Contains("json="))
                {
                    // Removes the first five characters, the length of "json=".
                    parsedRequest = parsedRequest.Remove(0, 5);
                }
                JsonObject = JObject.Parse(parsedRequest);
            }
            catch (Exception ex)
            {
                try
                {
                    // Retries once with a closing brace appended, so a body missing only its final
                    // "}" still parses. If this also fails, JsonObject stays empty and every
                    // lookup below yields null. The merchant check then answers 400.
                    parsedRequest += "}";
                    JsonObject = JObject.Parse(parsedRequest);
                }
                catch (Exception ex2)
                {
                    Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + "JSon Parse Exception: " + ex2.Message, "ElsavexPayWebhooklog");
                }
            }

            string invoiceId = (string)JsonObject["requestDetails"]?["invoiceNumber"];
            string ammount = (string)JsonObject["requestDetails"]?["paymentAmount"];
            string gatewayTransactionID = (string)JsonObject["gatewayResponse"]?["transactionID"];
            string dataMerchID = (string)JsonObject["requestDetails"]?["merchantId"];

            // Null, empty and unknown merchant IDs are all rejected before any invoice data is
            // used.
            if(dataMerchID == "" || dataMerchID == null || WebUser.GetMerchantIDs().Contains(dataMerchID) == false)
            {
                Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + " - ElsaVex Pay Payment Failure: MerchantID is Blank or Incorrect /n Json: " + parsedRequest, "ElsavexPayWebhooklog");
                Response.StatusCode = 400;
                Response.Write(new HttpResponseMessage(HttpStatusCode.BadRequest));
                return;
            }

            if (string.IsNullOrEmpty(invoiceId))
            {
                Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + " - ElsaVex Pay Payment Failure: InvoiceID is Blank /n Json: " + parsedRequest, "ElsavexPayWebhooklog");
                Response.StatusCode = 400;
                Response.Write(new HttpResponseMessage(HttpStatusCode.BadRequest));
                return;
            }

            if (string.IsNullOrEmpty(gatewayTransactionID))
            {
                Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + " - ElsaVex Pay Payment Failure: GatewayTransactionID is Blank /n Json: " + parsedRequest, "ElsavexPayWebhooklog");
                Response.StatusCode = 400;
                Response.Write(new HttpResponseMessage(HttpStatusCode.BadRequest));
                return;
            }
            
            // An empty string from the database call means success. Any other text is returned
            // with status 500.
            string status = db.ElsaVexPayInvoicePaidOld(invoiceId, ammount, gatewayTransactionID);
            if(status == "")
            {
                Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt ") + invoiceId + " invoice paid - Amount: " + ammount, "ElsavexPayWebhooklog");
                // No status code is set here, so the page's current status goes out with the
                // message text in the body.
                Response.Write(new HttpResponseMessage(HttpStatusCode.OK));
                return;
            }
            else
            {
                Response.StatusCode = 500;
                Response.Write(status);
                Files.WriteErrorLog(DateTime.Now.ToString("MM/dd/yyyy h:mm tt") + " - ElsaVex Pay Payment Failure: Internal Server error/n Json: " + parsedRequest, "ElsavexPayWebhooklog");
                return;
            }
        }
        // Requests other than POST get only this text.
        Response.Write("200 Success");
    }
}
