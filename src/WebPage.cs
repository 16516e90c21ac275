using System;
using System.Collections.Specialized;
using System.Web;

/// <summary>
/// Request values, SQL filters and texts for the pages.
/// </summary>
public static class WebPage
{
    /// <summary>
    /// The named value of the collection, or "" when it is missing.
    /// </summary>
    public static string GetRequest(NameValueCollection collection, string sName)
    {
        return collection[sName] ?? "";
    }

    /// <summary>
    /// The named request value as a whole number; missing or not a number gives 0.
    /// </summary>
    public static int GetRequestI(HttpRequest request, string sName)
    {
        return Functions.ToInt(request[sName]);
    }

    /// <summary>
    /// Joins a condition to a WHERE filter with "and".
    /// </summary>
    public static void AddToFilter(ref string sFilter, string sCondition)
    {
        if (string.IsNullOrEmpty(sFilter))
        {
            sFilter = sCondition;
        }
        else
        {
            sFilter = sFilter + " and " + sCondition;
        }
    }

    /// <summary>
    /// The WHERE filter (without WHERE) of a customer's jobs of one type, as DataBase.GetJobList and
    /// GetItemList take it: job type and customer always, job number and buyer (contact) when not 0.
    /// </summary>
    public static string GetJobFilter(int nJobType, int nJobNo, int nCusNo, int nContactNo)
    {
        string sFilter = string.Format("Jobs.JobType={0}", nJobType);
        AddToFilter(ref sFilter, string.Format("Jobs.CusNo={0}", nCusNo));
        if (nJobNo != 0)
        {
            AddToFilter(ref sFilter, string.Format("Jobs.JobNo={0}", nJobNo));
        }
        if (nContactNo != 0)
        {
            AddToFilter(ref sFilter, string.Format("Jobs.BuyerNo={0}", nContactNo));
        }
        return sFilter;
    }

    /// <summary>
    /// The version of this assembly, e.g. "1.0.0.0".
    /// </summary>
    public static string GetVersionInfo()
    {
        return typeof(WebPage).Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// The menu bar: a link per job type to the current page with that JobType, the current one
    /// marked active. The links are relative to the current page, so sPage (its type name) is not needed.
    /// </summary>
    public static string GetMenuBarText(string sPage, int nJobType)
    {
        DataBase db = new DataBase();
        string sMenu = "";
        for (int n = Constants.ORDER; n <= Constants.WEBQUOTE; n++)
        {
            string sClass = n == nJobType ? " class=\"active\"" : "";
            sMenu += string.Format("<a href=\"?JobType={0}\"{1}>{2}</a> ", n, sClass, db.JobTypeName(n));
        }
        return sMenu;
    }

    /// <summary>
    /// The copyright line of the current year; nParts 2 or more adds the version.
    /// </summary>
    public static string GetCopyright(int nParts)
    {
        string sText = string.Format("Copyright &copy; {0}", DateTime.Now.Year);
        if (nParts >= 2)
        {
            sText += " - Version " + GetVersionInfo();
        }
        return sText;
    }

    /// <summary>
    /// HTML-encodes a text value.
    /// </summary>
    public static string Encode(string sText)
    {
        return HttpUtility.HtmlEncode(sText);
    }

    /// <summary>
    /// HTML-decodes a text value.
    /// </summary>
    public static string Decode(string sText)
    {
        return HttpUtility.HtmlDecode(sText);
    }
}
