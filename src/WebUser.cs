using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Newtonsoft.Json;

/// <summary>
/// The web licence as the desktop program grants it. PlanWeb.pp holds one of these as JSON.
/// Ticks are those of the licence's end date (0 when none was given).
/// </summary>
public class PlanWebPP
{
    public int UserNo { get; set; }
    public int CanDo { get; set; }
    public string MerchantIds { get; set; }
    public long Ticks { get; set; }
}

/// <summary>
/// The licence (App_Data/PlanWin.pp from the desktop program, App_Data/PlanWeb.pp written by the
/// Listener's MyPlanWeb post) and the web user signed in to this session.
/// Both .pp files hold a PlanWebPP as JSON; PlanWin.pp is only read.
/// A missing or unreadable file refuses every feature.
/// </summary>
public static class WebUser
{
    private const int CAN_DO_XML = 4;

    private static PlanWebPP PlanWin;
    private static PlanWebPP PlanWeb;
    private static List<string> WebPPErrors = new List<string>();

    private static string AppDataFile(string sFileName)
    {
        return Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", sFileName);
    }

    // Return: the file's PlanWebPP, or null when it is missing or unreadable
    private static PlanWebPP ReadPP(string sFileName)
    {
        try
        {
            return JsonConvert.DeserializeObject<PlanWebPP>(File.ReadAllText(AppDataFile(sFileName)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void ReadPlanWin()
    {
        PlanWin = ReadPP("PlanWin.pp");
    }

    public static int PlanWinUserNo()
    {
        PlanWebPP PP = PlanWin;
        return PP == null ? 0 : PP.UserNo;
    }

    // The user number is not shown: it is what a MyPlanWeb post must match.
    public static string PlanWinInfo()
    {
        PlanWebPP PP = PlanWin;
        if (PP == null)
        {
            return "not found or unreadable";
        }
        return PP.UserNo != 0 ? "found, user number set" : "found, no user number";
    }

    public static string WritePlanWeb(PlanWebPP PP)
    {
        try
        {
            File.WriteAllText(AppDataFile("PlanWeb.pp"), JsonConvert.SerializeObject(PP));
            return "PlanWeb.pp updated.";
        }
        catch (Exception e)
        {
            return "PlanWeb.pp not updated: " + e.Message;
        }
    }

    /// <summary>
    /// CanDo holds bit flags: every bit of nCanDo must be set (4 is XML).
    /// PlanWeb.pp must name the same user as PlanWin.pp (not 0) and not have ended before today.
    /// bReload reads both files again; otherwise those read last are used.
    /// </summary>
    public static bool CheckPlanWebPP(int nCanDo, bool bReload)
    {
        if (bReload || PlanWin == null)
        {
            ReadPlanWin();
        }
        if (bReload || PlanWeb == null)
        {
            PlanWeb = ReadPP("PlanWeb.pp");
        }
        PlanWebPP Win = PlanWin;
        PlanWebPP Web = PlanWeb;
        List<string> Errors = new List<string>();
        if (Win == null)
        {
            Errors.Add("PlanWin.pp not found or unreadable");
        }
        if (Web == null)
        {
            Errors.Add("PlanWeb.pp not found or unreadable");
        }
        if (Win != null && Web != null)
        {
            if (Web.UserNo == 0 || Web.UserNo != Win.UserNo)
            {
                Errors.Add("User number is 0 or does not match PlanWin.pp");
            }
            if (Web.Ticks < DateTime.Today.Ticks)
            {
                Errors.Add(Web.Ticks <= 0 ? "No end date" : "Ended " + EndDate(Web));
            }
            if ((Web.CanDo & nCanDo) != nCanDo)
            {
                Errors.Add("Cannot do " + nCanDo);
            }
        }
        WebPPErrors = Errors;
        return Errors.Count == 0;
    }

    // Return: the reasons of the last check, each followed by sSeparator
    public static string WebPPErrorInfo(string sSeparator)
    {
        string sInfo = "";
        foreach (string sError in WebPPErrors)
        {
            sInfo += sError + sSeparator;
        }
        return sInfo;
    }

    // Neither the user number nor the merchant ids are shown.
    public static string PlanWebInfo()
    {
        PlanWebPP PP = PlanWeb;
        if (PP == null)
        {
            return "not found or unreadable";
        }
        return string.Format("CanDo {0}, ends {1}, merchant ids: {2}", PP.CanDo, EndDate(PP), GetMerchantIDs().Count);
    }

    private static string EndDate(PlanWebPP PP)
    {
        if (PP.Ticks <= 0 || PP.Ticks > DateTime.MaxValue.Ticks)
        {
            return "(no date)";
        }
        return new DateTime(PP.Ticks).ToString("yyyy-MM-dd");
    }

    public static bool CanXML()
    {
        return CheckPlanWebPP(CAN_DO_XML, true);
    }

    // Return: the merchant ids (comma separated in PlanWeb.pp) of the PlanWeb.pp read last
    public static List<string> GetMerchantIDs()
    {
        List<string> aIds = new List<string>();
        PlanWebPP PP = PlanWeb;
        if (PP == null || PP.MerchantIds == null)
        {
            return aIds;
        }
        foreach (string sId in PP.MerchantIds.Split(','))
        {
            if (sId.Trim() != "")
            {
                aIds.Add(sId.Trim());
            }
        }
        return aIds;
    }

    // The signed-in web user: session values, empty or 0 when there is none.
    private static string SessionText(string sName)
    {
        HttpContext context = HttpContext.Current;
        if (context == null || context.Session == null || context.Session[sName] == null)
        {
            return "";
        }
        return context.Session[sName].ToString();
    }

    private static int SessionInt(string sName)
    {
        int nValue;
        int.TryParse(SessionText(sName), out nValue);
        return nValue;
    }

    public static int UserOption
    {
        get { return SessionInt("UserOption"); }
    }

    public static int BuyNo
    {
        get { return SessionInt("BuyNo"); }
    }

    public static string BuyName0
    {
        get { return SessionText("BuyName0"); }
    }

    public static bool IsEmpLoggedIn()
    {
        return SessionInt("EmpNo") > 0;
    }

    public static string AboutWebUser()
    {
        return string.Format("{0}<br/>Buyer No: {1}", HttpUtility.HtmlEncode(BuyName0), BuyNo);
    }
}
