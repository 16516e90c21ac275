/*
 * Runs the site's API and mail code against its database. SiteHost.Get().Page requests an .aspx
 * page with a query string and headers, Run executes a delegate through the host and hands back
 * its result, and SiteHost.Exec runs Access-style SQL statements in order to seed or change rows.
 * The loyalty tests seed jobs with AddJobs and check which jobs and fields come back for a March
 * 2024 range. The mail tests go through SendMail, which finds its message in the shared MailFolder
 * by a unique subject, and the key tests change stored secret keys between checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class ApiTests
{
    private const string MailFolder = "/tmp/backend-mail";

    [Fact]
    public void ApiListener_WithAValidKey_IsRefusedWithoutTheDesktopLicence()
    {
        // The key travels as an ApiKey request header; the page is still expected to answer with
        // the refusal text alone, compared after trimming whitespace.
        Dictionary<string, string> key = new Dictionary<string, string> { { "ApiKey", "secret" } };
        string answer = SiteHost.Get().Page("ApiListener.aspx", "api=CustomIntegrations&method=GetLoyaltyLoopData&id=1", headers: key);
        Assert.Equal("PW_WEBUSER_CANNOT_DO", answer.Trim());
    }

    [Fact]
    public void LoyaltyLoopData_ListsShippedOrdersAndInvoicesWithTheirPeople()
    {
        JObject r = JObject.Parse(SiteHost.Get().Run(() =>
        {
            AddJobs();
            return JsonConvert.SerializeObject(new CustomIntegrations().GetLoyaltyLoopData("03/01/2024", "03/31/2024"));
        }));

        Assert.True((bool)r["isSuccessful"]);
        // Only 500 and 501 are expected from AddJobs: 502 is unshipped, 503 shipped in April, 505
        // is an estimate and 504's buyer is no contact.
        Assert.Equal(2, (int)r["data"]["jobCount"]);
        Assert.Equal(new[] { 500, 501 }, r["data"]["jobs"].Select(j => (int)j["jobNumber"]));
        JToken job = r["data"]["jobs"][0];
        string[] fields = { "jobTitle", "jobType", "fromJob", "companyName", "city", "first", "email", "cell", "salesRep", "csr", "location",
            "cusNo", "contactNo", "total", "defaultBuyer.first", "defaultPayer.last", "defaultPayer.email" };
        // Traced from job 500: total 102 is Subtotal 100 plus Discount -10, Shipping 5, Postage 0
        // and Tax 7. First, email and cell come from Ann, the job's buyer. The defaultBuyer and
        // defaultPayer values come from the customer's BuyerNo 1 and PayerNo 2.
        Assert.Equal("Cards|3|Estimate - 400|Acme|Town|Ann|ann@x.com|333|Rep One|Csr One|Store 1|20|1|102|Ann|Payer|pat@x.com",
            string.Join("|", fields.Select(f => job.SelectToken(f).ToString())));
    }

    [Fact]
    public void LoyaltyLoopData_JobTypeChoosesTheTypeAndTheDateFiltered()
    {
        string[] jobs = SiteHost.Get().Run(() =>
        {
            AddJobs();
            return new[] { "0", "1", "3" }.Select(t => string.Join(",",
                ((JObject)new CustomIntegrations().GetLoyaltyLoopData("03/01/2024", "03/31/2024", t).data)["jobs"].Select(j => (int)j["jobNumber"]))).ToArray();
        });
        // JobType 0 gives the order 501 and 3 gives the invoice 500. Type 1 gives only 502,
        // entered in March, while 505 is left out because it was entered in February, even though
        // it shipped in March.
        Assert.Equal(new[] { "501", "502", "500" }, jobs);
    }

    [Fact]
    public void LoyaltyLoopData_WithoutDates_FailsWithTheErrorAndNoData()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            AddJobs();
            // Called with no dates, the answer must carry isSuccessful false, a non-empty error
            // and null data, while code stays 200.
            WebResponse w = new CustomIntegrations().GetLoyaltyLoopData();
            return new[] { w.isSuccessful.ToString(), w.error, (w.data == null).ToString(), w.code.ToString() };
        });
        Assert.Equal("False", r[0]);
        Assert.NotEmpty(r[1]);
        Assert.Equal(new[] { "True", "200" }, r.Skip(2));
    }

    [Fact]
    public void EmailSend_HtmlBodyWithAttachment_LandsAsAMessageInThePickupFolder()
    {
        // The Base64 check proves the message holds the attachment text as it was at send time,
        // since SendMail overwrites proof.txt afterwards; Contains is case-sensitive, so the
        // lower-case header spelling is part of what is checked.
        string[] r = SiteHost.Get().Run(() => SendMail("office@x.com", "<html><body><b>Proof ready</b></body></html>", true));
        Assert.Equal("", r[0]);
        Assert.Contains("content-type: text/html", r[1]);
        Assert.Contains("<b>Proof ready</b>", r[1]);
        Assert.Contains("content-disposition: attachment; filename=proof.txt", r[1]);
        Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached text")), r[1]);
    }

    [Fact]
    public void EmailSend_TextBodyWithAMissingFile_LandsAsPlainTextWithoutAttachment()
    {
        // missing.txt does not exist, yet the send is expected to succeed with an empty result and
        // no attachment part; here the header is matched with capitals.
        string[] r = SiteHost.Get().Run(() => SendMail("office@x.com", "Your order has shipped.", false));
        Assert.Equal("", r[0]);
        Assert.Contains("Content-Type: text/plain", r[1]);
        Assert.Contains("Your order has shipped.", r[1]);
        Assert.DoesNotContain("attachment", r[1]);
    }

    [Fact]
    public void EmailSend_WithABadAddress_ReturnsTheErrorAndTheSettingsAndSendsNothing()
    {
        string[] r = SiteHost.Get().Run(() => SendMail("not an address", "Hello", false));
        // An unparseable sender makes Email.Send return an error ending with the mail settings in
        // use, and no message with the subject reaches the pickup folder.
        Assert.EndsWith("(host: localhost, port: 25, method: SpecifiedPickupDirectory)", r[0]);
        Assert.Equal("", r[1]);
    }

    [Fact]
    public void ApiKey_IsTheWeb2PrintKeyOrElseTheElsaVexPayKey()
    {
        bool[] r = SiteHost.Get().Run(() =>
        {
            SiteHost.Exec("UPDATE Web2Print SET SecretKey = 'w2p'", "UPDATE ElsaVexPay SET SecretKey = 'evp'");
            bool[] both = { DataBase.AuthenticateApiKey("w2p"), DataBase.AuthenticateApiKey("evp"), DataBase.AuthenticateApiKey("other") };
            SiteHost.Exec("UPDATE Web2Print SET SecretKey = ''");
            both = both.Concat(new[] { DataBase.AuthenticateApiKey(""), DataBase.AuthenticateApiKey("evp") }).ToArray();
            SiteHost.Exec("UPDATE ElsaVexPay SET SecretKey = ''");
            return both.Concat(new[] { DataBase.AuthenticateApiKey("") }).ToArray();
        });
        // Traced: with both keys set, w2p and evp pass and other fails. With Web2Print's key
        // blanked, an empty key fails and evp still passes. With both blanked, an empty key fails
        // too.
        Assert.Equal(new[] { true, true, false, false, true, false }, r);
    }

    [Fact]
    public void CustomIntegrationKey_NeedsThatIntegrationsKeyAndEnabled()
    {
        bool[] r = SiteHost.Get().Run(() =>
        {
            // Integration 2 gets key other but Enabled 0. The key secret passes for integration 1,
            // other fails for 1 because it is not that row's key, and other fails for 2 because
            // that row is disabled.
            SiteHost.Exec("INSERT INTO CustomIntegrations (ID, SecretKey, Enabled) VALUES (2, 'other', 0)");
            return new[] { DataBase.AuthenticateCustomIntegrationKey("secret", 1), DataBase.AuthenticateCustomIntegrationKey("other", 1),
                DataBase.AuthenticateCustomIntegrationKey("other", 2) };
        });
        Assert.Equal(new[] { true, false, false }, r);
    }

    // Acme (default buyer Ann, default payer Pat). In March: 500 invoice (rep, CSR, amounts, from estimate 400), 501 order,
    // 502 estimate entered; 504 invoice whose buyer is no contact. Outside: 503 invoice shipped in April,
    // 505 estimate entered in February and shipped in March.
    private static void AddJobs()
    {
        // Dates use Access #MM/dd/yyyy# literals. The Contacts rows get no ContactNo here, and the
        // expected output relies on Ann and Pat receiving 1 and 2, matching the customer's BuyerNo
        // and PayerNo.
        SiteHost.Exec(
            "INSERT INTO Employees (EmpNo, Name) VALUES (1, 'Rep One'), (101, 'Csr One')",
            "INSERT INTO Contacts (CusNo, First, Last, Email, Phone, Cell) VALUES (20, 'Ann', 'Buyer', 'ann@x.com', '111', '333')",
            "INSERT INTO Contacts (CusNo, First, Last, Email, Phone) VALUES (20, 'Pat', 'Payer', 'pat@x.com', '555')",
            "INSERT INTO Customers (CusNo, Name, City, BuyerNo, PayerNo) VALUES (20, 'Acme', 'Town', 1, 2)",
            "INSERT INTO Jobs (JobNo, JobType, Title, CusNo, BuyerNo, SRepNo, CSRNo, FromJobType, FromJobNo, DateIn, DateShipped, Subtotal, Discount, Shipping, Postage, Tax) "
                + "VALUES (500, 3, 'Cards', 20, 1, 1, 101, 1, 400, #03/01/2024#, #03/05/2024#, 100, -10, 5, 0, 7)",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, BuyerNo, DateIn, DateShipped) VALUES (501, 0, 20, 2, #03/02/2024#, #03/06/2024#)",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, BuyerNo, DateIn) VALUES (502, 1, 20, 1, #03/03/2024#)",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, BuyerNo, DateIn, DateShipped) VALUES (503, 3, 20, 1, #03/04/2024#, #04/01/2024#)",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, BuyerNo, DateIn, DateShipped) VALUES (504, 3, 20, 99, #03/04/2024#, #03/07/2024#)",
            "INSERT INTO Jobs (JobNo, JobType, CusNo, BuyerNo, DateIn, DateShipped) VALUES (505, 1, 20, 1, #02/20/2024#, #03/08/2024#)");
    }

    // Sends through Email.Send (attaching proof.txt, or naming a file that does not exist), rewrites proof.txt (which
    // fails while the send still holds it open) and takes back the result and the message file with that subject
    // from the pickup folder ("" when none).
    private static string[] SendMail(string from, string body, bool attach)
    {
        // A fresh folder per call keeps proof.txt apart between calls, while MailFolder is shared,
        // which is why each message gets a unique subject.
        string folder = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(MailFolder);
        File.WriteAllText(Path.Combine(folder, "proof.txt"), "attached text");
        string subject = "Test " + Guid.NewGuid().ToString("N");
        string result = Email.Send(from, "buyer@x.com", subject, body, Path.Combine(folder, attach ? "proof.txt" : "missing.txt"));
        // Rewriting the attached file throws if Email.Send still holds it open, so this line also
        // fails the test when the attachment was not released.
        File.WriteAllText(Path.Combine(folder, "proof.txt"), "sent");
        // Takes the first .eml file whose text contains this call's subject, or null when none
        // matches, which becomes the empty message.
        string file = Directory.GetFiles(MailFolder, "*.eml").FirstOrDefault(f => File.ReadAllText(f).Contains(subject));
        string message = file == null ? "" : File.ReadAllText(file);
        if (file != null)
        {
            // Removing the matched file keeps the shared pickup folder from growing with every
            // call.
            File.Delete(file);
        }
        return new[] { result, message };
    }
}
