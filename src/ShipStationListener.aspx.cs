/*
 * Runs the same Basic-auth export and notify flow, checking credentials for ShipStation and
 * calling the ShipStation-specific ShippingApi methods. Export filters orders only by start and
 * end date. shipnotify passes the posted XML to ShipStationUpdateOrder.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Web.UI;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Web;

public partial class ShipStationListener : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!WebUser.CanXML()) { return; }

        HttpContext context = HttpContext.Current;
        ShippingApi api = new ShippingApi();
        
        string authHeader = context.Request.Headers["Authorization"];
        
        if (authHeader != null && authHeader.StartsWith("Basic"))
        {
            // The username is the text before the first colon, and the password is everything
            // after it.
            string encodedUsernamePassword = authHeader.Substring("Basic ".Length).Trim();
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("iso-8859-1");    
            string basicauthString = encoding.GetString(Convert.FromBase64String(encodedUsernamePassword));
            string username = basicauthString.Split(':')[0];
            string password = basicauthString.Substring(basicauthString.IndexOf(":") + 1);
            if (!api.AuthorizeShipCredentials(username, password, "ShipStation"))
            {
                Response.StatusCode = 401;
                Response.Write("401: Username or Password is Incorrect");
                return;
            }
        }
        else
        {
            Response.StatusCode = 403;
            Response.Write("403: No Basic Auth Found");
            return;
        }

        string action = Request.QueryString["action"];

        if (action == "export")
        {
            // Both dates keep only the part before the first space, so a date-time value becomes
            // its date part.
            string startDate = HttpUtility.UrlDecode(Request.QueryString["start_date"]).Split(' ')[0];
            string endDate = HttpUtility.UrlDecode(Request.QueryString["end_date"]).Split(' ')[0];

            string ordersXml = api.GetShipStationOrders(startDate, endDate);
            Response.Write(ordersXml);
            return;
        }

        if (action == "shipnotify")
        {
            XDocument request = new XDocument();
            request = XDocument.Load(XmlReader.Create(Request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true }));
            // On false nothing is written and the method runs to its end.
            if (api.ShipStationUpdateOrder(request))
            {
                Response.Write("200 Success");
                return;
            }
        }
        else
        {
            // Any other action gets 200.
            Response.StatusCode = 200;
            Response.Write("200 Success");
        }
    }
}
