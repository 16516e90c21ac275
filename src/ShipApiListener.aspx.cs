/*
 * Serves order export and shipment notification for a shipping provider named in the "Provider"
 * query value. Each request needs Basic credentials that AuthorizeShipCredentials accepts for that
 * provider. After that, "export" returns order XML from GetOrders, filtered by dates, job number
 * and shipment number. "shipnotify" passes the posted XML to UpdateOrder.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Web.UI;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Web;


public partial class ShipApiListener : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!WebUser.CanXML()) { return; }
        HttpContext context = HttpContext.Current;
        
        ShippingApi api = new ShippingApi();

        if(Request.QueryString["Provider"] == null)
        {
            Response.Write("No Provider Found");
            return;
        }

        string provider = HttpUtility.UrlDecode(Request.QueryString["Provider"]);

        string authHeader = context.Request.Headers["Authorization"];
        
        if (authHeader != null && authHeader.StartsWith("Basic"))
        {
            // The decoded text splits at its first colon. For example, "ops:pa:ss" gives user
            // "ops" and password "pa:ss".
            string encodedUsernamePassword = authHeader.Substring("Basic ".Length).Trim();
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("iso-8859-1");    
            string basicauthString = encoding.GetString(Convert.FromBase64String(encodedUsernamePassword));
            string username = basicauthString.Split(':')[0];
            string password = basicauthString.Substring(basicauthString.IndexOf(":") + 1);
            if (!api.AuthorizeShipCredentials(username, password, provider))
            {
                Response.StatusCode = 401;
                Response.Write("401: Username or Password is Incorrect");
                return;
            }
        }
        else
        {
            // A missing header or a non-Basic scheme gets 403. Wrong credentials get 401.
            Response.StatusCode = 403;
            Response.Write("403: No Basic Auth Found");
            return;
        }

        string action = Request.QueryString["action"];

        if (action == "export")
        {
            int ShipmentNumber = 0;
            if (Request.QueryString["ShipmentNumber"] != null)
            {
                string numberToDecode = HttpUtility.UrlDecode(Request.QueryString["ShipmentNumber"]);
                // Parses only the part before the first space, so "1042 extra" gives 1042. Text
                // that is not a number leaves 0, meaning no filter value.
                int.TryParse(numberToDecode.Split(' ')[0], out ShipmentNumber);
            }
            int JobNumber = 0;
            if(Request.QueryString["JobNumber"] != null)
            {
                string numberToDecode = HttpUtility.UrlDecode(Request.QueryString["JobNumber"]);
                int.TryParse(numberToDecode.Split(' ')[0], out JobNumber);
            }
            string startDate = "";
            string endDate = "";
            if (Request.QueryString["start_date"] != null)
            {
                startDate = HttpUtility.UrlDecode(Request.QueryString["start_date"]).Split(' ')[0];
                // end_date is read only when start_date is present. Both keep only their part
                // before the first space.
                endDate = HttpUtility.UrlDecode(Request.QueryString["end_date"]).Split(' ')[0];
            }

            string ordersXml = "";

            // Provider names match without regard to case. Only the two names listed are handled.
            switch (provider.ToLower())
            {
                case "printers plan":
                case "shipleap":
                    ordersXml = api.GetOrders(startDate, endDate, JobNumber, ShipmentNumber, provider);
                    Response.Write(ordersXml);
                    break;
                default:
                    Response.Write("405 Provider Not Supported");
                    break;
            }
            return;
        }

        if (action == "shipnotify")
        {
            XDocument request = new XDocument();
            request = XDocument.Load(XmlReader.Create(Request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true }));

            switch (provider.ToLower())
            {
                case "printers plan":
                case "shipleap":
                    // When UpdateOrder returns false, nothing is written.
                    if (api.UpdateOrder(request, provider))
                    {
                        Response.Write("200 Success");
                    }
                    break;
                default:
                    Response.Write("405 Provider Not Supported");
                    break;
            }
            return;
        }
        else
        {
            // Any action other than export or shipnotify just returns 200.
            Response.StatusCode = 200;
            Response.Write("200 Success");
        }
    }
}
