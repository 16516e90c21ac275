/*
 * Sends requests to pages of the hosted site with query strings, posted bodies and headers, and
 * checks the text each page returns. Desktop-only requests must be answered with
 * PW_WEBUSER_CANNOT_DO. A posted licence record carrying another user number must leave the
 * licence file byte for byte as it was. JSON posts must reach their pages. A page built on the
 * master must render its frame.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class ListenerTests
{
    private static readonly Dictionary<string, string> Referrer = new Dictionary<string, string> { { "Referer", "http://localhost/shop" } };

    [Fact]
    public void PlanWebInfo_IsRefusedWithoutTheDesktopLicence()
    {
        string answer = SiteHost.Get().Page("Listener.aspx", "todo=GetPlanWebInfo", headers: Referrer);
        Assert.Equal("PW_WEBUSER_CANNOT_DO", answer.Trim());
    }

    [Fact]
    public void MyPlanWeb_WithAnotherUserNo_DoesNotUpdateTheLicenceFile()
    {
        string planWeb = Path.Combine(SiteHost.SiteDir, "App_Data", "PlanWeb.pp");
        // A missing file is recorded as null, so the before-and-after comparison also holds when
        // no licence file exists.
        string before = File.Exists(planWeb) ? File.ReadAllText(planWeb) : null;
        string post = "<MyPlanWeb><UserNo>4711</UserNo><CanDo>7</CanDo><MerchantIds>m1</MerchantIds><DateEnd>12/31/2099</DateEnd></MyPlanWeb>";

        string answer = SiteHost.Get().Page("Listener.aspx", "", post, "text/xml", Referrer);

        Assert.Contains("Did not update the file", answer);
        Assert.Equal(before, File.Exists(planWeb) ? File.ReadAllText(planWeb) : null);
    }

    // PayPal's webhooks and ApiListener's model arguments come as JSON posts; they reach the page's gate.
    [Fact]
    public void JsonPosts_ReachThePages()
    {
        Dictionary<string, string> key = new Dictionary<string, string> { { "ApiKey", "secret" } };
        // The ApiKey header and a JSON body are sent. The answer shows the request got as far as
        // the page's licence check.
        string api = SiteHost.Get().Page("ApiListener.aspx", "api=PaymentsApi&method=GetAllPayments", "{\"First\":0}", "application/json", key);
        string payPal = SiteHost.Get().Page("PayPalListener.aspx", "", "{\"id\":\"WH-1\"}", "application/json");

        Assert.Equal("PW_WEBUSER_CANNOT_DO", api.Trim());
        // The PayPal listener writes an empty body back for this post.
        Assert.Equal("", payPal);
    }
}

public class SiteMasterTests
{
    [Fact]
    public void PageWithTheMaster_RendersTheFrame()
    {
        string html = SiteHost.Get().Page("Default.aspx");
        Assert.Contains("<footer>", html);
        Assert.Contains("Plan Web", html);
    }
}
