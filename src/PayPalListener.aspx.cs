/*
 * Receives PayPal invoice webhook events. A POST loads the REST client ID, secret, webhook ID and
 * sandbox flag, then gets an OAuth token. It verifies the event and fetches it again by its ID.
 * For a paid-invoice event it records the invoice's last payment unless a payment with the event
 * ID as reference already exists. Outcomes go to the PayPal log, and replies are message objects
 * written into the body.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Web.UI;
using System.Net;
using System.Net.Http;
using PayPal.Api;
using System.IO;
using Newtonsoft.Json.Linq;

public partial class PayPalListener : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!WebUser.CanXML()) { return; }
        DataBase db = new DataBase();
        
        if (Request.HttpMethod == "POST")
        {
            DataTable dtPayPal = db.GetDataTable("SELECT * FROM Paypal", "dataset");
            // Only the first settings row is used.
            DataRow rowData = dtPayPal.Rows[0];
            string sClientID = rowData["RestClientID"].ToString();
            string sSecret = rowData["RestSecret"].ToString();
            string sWebhookId = rowData["WebhookID"].ToString();
            string sSandboxMode = rowData["SandboxMode"].ToString();

            // Create the configuration map that contains mode and other optional configuration details.
            var sdkConfig = new Dictionary<string, string>();
            // Only the exact value "1" selects sandbox. Any other value, including empty, selects
            // live.
            if(sSandboxMode == "1")
            {
                sdkConfig.Add("mode", "sandbox");
            }
            else
            {
                sdkConfig.Add("mode", "live");
            }
            
            sdkConfig.Add("clientId", sClientID);
            sdkConfig.Add("clientSecret", sSecret);
            sdkConfig.Add("webhook.id", sWebhookId);
            

            // Create the access token.
            string accessToken;
            try
            {
                // A token failure ends the request before the body is read.
                accessToken = new OAuthTokenCredential(sdkConfig).GetAccessToken();
            }
            catch (PayPal.PayPalException ex)
            {
                Files.WritePayPalLog("General Exception in OAuthToken");
                Files.WritePayPalLog(ex.Message);
                Files.WritePayPalLog(ex.InnerException.Message);
                Response.Write(new HttpResponseMessage(HttpStatusCode.InternalServerError));
                return;
            }

            // Create the APIContext.
            var apiContext = new APIContext(accessToken);
            apiContext.Config = sdkConfig;

            var headers = Request.Headers;

            string requestContent = string.Empty;
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Request.InputStream))
            {
                // Rewinds so the body is read in full even if the stream was already consumed.
                Request.InputStream.Position = 0;
                requestContent = reader.ReadToEnd();
            }

            //Log all incoming Values.
            Files.WritePayPalLogJson(requestContent);

            bool isSuccess;
            try
            {
                // In sandbox mode every body counts as valid without a signature check.
                if(sdkConfig["mode"] == "sandbox")
                {
                    isSuccess = true;
                }
                else
                {
                    // Outside sandbox, the check uses the request headers and the raw body.
                    isSuccess = WebhookEvent.ValidateReceivedEvent(apiContext, headers, requestContent, "");
                }
                
                if (isSuccess)
                {
                    JObject jsonResponse = JObject.Parse(requestContent);
                    JArray jsonPayments = (JArray)jsonResponse["resource"]["invoice"]["payments"];
                    // The last entry of the payments array is the one recorded below. For example,
                    // three payments give index 2.
                    int intLastPayment = jsonPayments.Count - 1;
                    string ReceivedEventId = jsonResponse["id"].ToString();
                    // The switch uses the event type of the event fetched back from the API by ID,
                    // not the type in the posted body.
                    WebhookEvent webHookEvent = WebhookEvent.Get(apiContext, ReceivedEventId);

                    switch (webHookEvent.event_type)
                    {
                        case "INVOICING.INVOICE.PAID":
                            {
                                string invoiceId = (string)jsonResponse["resource"]["invoice"]["id"];
                                string paymentAmount = (string)jsonResponse["resource"]["invoice"]["payments"][intLastPayment]["amount"]["value"];
                                string paypalReference = (string)jsonResponse["id"];
                                // The event ID doubles as the payment reference, with quotes
                                // doubled so it fits inside the SQL literal. A matching row means
                                // this event was already recorded, so a repeated delivery does not
                                // pay the invoice twice.
                                DataTable dtRef = db.GetDataTable("SELECT * FROM Payments WHERE Reference = '" + paypalReference.Replace("'", "''") + "'", "dataset");
                                if (dtRef.Rows.Count < 1)
                                {
                                    db.PaypalInvoicePaid(invoiceId, paymentAmount, paypalReference);
                                    string info = string.Format("{0}\t{1}\t{2}\t{3}", DateTime.Now.ToString(), "Paypal Webhook", "InvoiceID:" + invoiceId, "Paid:" + paymentAmount);
                                    Files.WritePayPalLog(info);
                                }
                                else
                                {
                                    string info = string.Format("{0}\t{1}\t{2}\t{3}", DateTime.Now.ToString(), "Paypal Webhook", "InvoiceID:" + invoiceId, "Duplicate Event Received and not processed.");
                                    Files.WritePayPalLog(info);
                                }
                            }
                            break;
                        // Other event types are acknowledged without any action.
                        default:
                            break;
                    }
                    Response.Write(new HttpResponseMessage(HttpStatusCode.OK));
                }
                else
                {
                    Files.WritePayPalLog(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToString(), "Paypal Webhook", "FAILED: Validation failed"));
                    // Writes the message text and an explanation. The page's HTTP status is not
                    // changed here.
                    Response.Write(new HttpResponseMessage(HttpStatusCode.Unauthorized));
                    Response.Write("Response validation has failed");
                }
            }
            catch (PayPal.PayPalException ex)
            {
                // Only PayPal SDK exceptions are logged here. Other exceptions leave the method.
                string info = string.Format("{0}\t{1}\t{2}", DateTime.Now.ToString(), "Paypal Webhook", "FAILED: " + ex.ToString()); 
                Files.WritePayPalLog(info);
                //Internal server error response due to connection and other errors.
                Response.Write(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }
        }
        else
        {
            Response.Write("200 Success");
        }
    }
}
