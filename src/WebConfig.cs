/*
 * Static helpers that read configuration values and write appSettings. ConnectionStrings entries
 * are used as plain numeric or switch values, and the SMTP and httpRuntime sections are read as
 * well. AddUpdateAppSettings saves the site's web.config and then refreshes the appSettings
 * section, so that later ReadAppSetting calls see the new value.
 */
using System;
using System.Net.Configuration;
using System.Web.Configuration;
using System.Configuration;
using System.Collections.Specialized;

public class WebConfig
{
    public WebConfig()
    {
    }

    public static int GetDefCSRNo()
    {
        // The entry is read from ConnectionStrings, not appSettings. Only values strictly between
        // 100 and 200 are kept: 150 returns 150, while 100 or 200 returns 0.
        int retValue = Functions.ToInt(ConfigurationManager.ConnectionStrings["DefaultCSRNo"]);
        if (retValue > 100 && retValue < 200)
        {
            return retValue;
        }
        return 0;
    }

    public static int GetNewJobType()
    {
        String retValue = Functions.ToText(ConfigurationManager.ConnectionStrings["NewJobType"]);
        // Only the exact text "0" selects Constants.ORDER, and any other text gives
        // Constants.WEBORDER.
        switch (retValue)
        {
            case "0":
                return Constants.ORDER;
            default:
                return Constants.WEBORDER;
        }
    }

    public static string GetSmtpEmail()
    {
        var smtpSection = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
        return Functions.ToText(smtpSection.From);
    }

    public static string GetSmtpHost()
    {
        var smtpSection = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
        return Functions.ToText(smtpSection.Network.Host);
    }


    public static string GetMaxReqSize()
    {
        var runtimeSection = (HttpRuntimeSection)ConfigurationManager.GetSection("system.web/httpRuntime");
        return Functions.ToText(runtimeSection.MaxRequestLength);
    }

    /// <summary>
    /// read Single Value Data
    /// </summary>
    public static void ReadAppSettings()
    {
        try
        {
            NameValueCollection appConfig = ConfigurationManager.AppSettings;

            if (appConfig.Count > 0)
            {
                foreach (var key in appConfig.AllKeys)
                {
                    object _appset = appConfig[key].ToString();
                }
            }
        }
        catch (ConfigurationErrorsException)
        {
        }

    }

    /// <summary>
    /// Single Value Data
    /// </summary>
    public static String ReadAppSetting(string sKey)
    {
        try
        {
            NameValueCollection appConfig = ConfigurationManager.AppSettings;
            // A missing key gives null, as NameValueCollection does. The empty string below is
            // returned only when reading the section throws ConfigurationErrorsException.
            return appConfig[sKey];
        }
        catch (ConfigurationErrorsException)
        {
        }

        return "";
    }




    /// <summary>
    /// update Single Value Data; gives "" when stored, else the error
    /// </summary>
    public static string AddUpdateAppSettings(string sKey, string sValue)
    {
        try
        {
            // The site's own web.config.
            Configuration configurationFile = WebConfigurationManager.OpenWebConfiguration("~");
            KeyValueConfigurationCollection settings = configurationFile.AppSettings.Settings;
            // The indexer returns null for an unknown key, so that case adds a new entry instead.
            if (settings[sKey] == null)
            {
                settings.Add(sKey, sValue);
            }
            else
            {
                settings[sKey].Value = sValue;
            }
            configurationFile.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, ConfigurationManager keeps its cached appSettings and readers
            // would still see the old value.
            ConfigurationManager.RefreshSection(configurationFile.AppSettings.SectionInformation.Name);
            return "";
        }
        catch (ConfigurationErrorsException e)
        {
            // Only configuration errors become the returned message, and other exceptions
            // propagate.
            return e.Message;
        }
    }
}
