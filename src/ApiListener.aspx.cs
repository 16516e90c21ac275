/*
 * Serves an API call in fixed order: the licence must grant the XML feature, then the ApiKey
 * header must authenticate, for CustomIntegrations together with the id query value. The api name
 * then picks a new object, and reflection picks one of its methods. The arguments are built from
 * the query string and the JSON body, and the method's return value is written out as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The endpoint of the API classes: ?api=CustomerApi|PaymentsApi|CustomIntegrations|ElsaVexPayApi|ItemPrice
/// &amp;method=... with the method's simple arguments in the query string, its model arguments in the JSON
/// body (the whole body for one model, else one property per parameter name) and the key in the ApiKey header.
/// </summary>
public partial class ApiListener : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!WebUser.CanXML())
        {
            Response.Write("PW_WEBUSER_CANNOT_DO");
            return;
        }

        string api = Request.QueryString["api"];
        string method = Request.QueryString["method"];
        string key = Request.Headers["ApiKey"];
        bool bKeyOk = api == "CustomIntegrations"
            ? DataBase.AuthenticateCustomIntegrationKey(key, Functions.ToInt(Request.QueryString["id"]))
            : DataBase.AuthenticateApiKey(key);
        if (!bKeyOk)
        {
            Response.StatusCode = 401;
            Response.Write("401: Invalid API Key");
            return;
        }

        object target = null;
        switch (api)
        {
            case "CustomerApi": target = new CustomerApi(); break;
            case "PaymentsApi": target = new PaymentsApi(); break;
            case "CustomIntegrations": target = new CustomIntegrations(); break;
            case "ElsaVexPayApi": target = new ElsaVexPayApi(); break;
            // ItemPrice answers only PriceAllJobs; any other method leaves target null, just as an
            // unknown api does, and ends in the 404 below.
            case "ItemPrice": target = method == "PriceAllJobs" ? new ItemPrice() : null; break;
        }
        string body = new StreamReader(Request.InputStream).ReadToEnd();
        JToken json = body.Trim() == "" ? new JObject() : JToken.Parse(body);
        // Overloads with the most parameters are tried first, and the first one whose every simple
        // parameter is optional or present in the query is used. With Get(int id) and Get(int id,
        // string name) and only id given, the second fails and the first is used.
        MethodInfo mi = target == null ? null : target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => m.Name == method)
            .OrderByDescending(m => m.GetParameters().Length)
            .FirstOrDefault(m => m.GetParameters().All(p => !IsSimple(p.ParameterType) || p.IsOptional || Request.QueryString[p.Name] != null));
        if (mi == null)
        {
            Response.StatusCode = 404;
            Response.Write("404: Unknown api or method");
            return;
        }

        int nModels = mi.GetParameters().Count(p => !IsSimple(p.ParameterType));
        // A simple value missing from the query takes its declared default. A model parameter
        // missing from the body gets null.
        object[] args = mi.GetParameters().Select(p => IsSimple(p.ParameterType)
            ? (Request.QueryString[p.Name] == null ? p.DefaultValue : Convert.ChangeType(Request.QueryString[p.Name], p.ParameterType))
            : (nModels == 1 ? json : json[p.Name])?.ToObject(p.ParameterType)).ToArray();
        Response.ContentType = "application/json";
        Response.Write(JsonConvert.SerializeObject(mi.Invoke(target, args)));
    }

    /// <summary>
    /// Only string and primitive types count as simple, so decimal, DateTime and enum parameters
    /// are read from the JSON body instead of the query.
    /// </summary>
    private static bool IsSimple(Type type)
    {
        return type == typeof(string) || type.IsPrimitive;
    }
}
