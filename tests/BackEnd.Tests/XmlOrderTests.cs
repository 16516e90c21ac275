/*
 * Runs cXML order and RFQ requests through the same steps the web listener takes after its licence
 * check, then checks the jobs, customers, items and documents they leave in the database. Each
 * test seeds a template job, a customer and a last web order with Setup, builds a request with
 * CXml, and hands it to Post. Post checks the shared secret, creates and reprices the job, then
 * saves the request file and reads it back. Row flattens a first result row so a whole record
 * compares as one string, and every test does its database work inside SiteHost.Get().Run.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;

// Job 7: XmlListener.aspx stops at the licence gate, so Post does in the site's domain what its HandleRequest
// does behind it: the shared-secret rule, DataXml.AddJobFromXML, ItemPrice.RepriceJob, the request saved under
// JobRequests and the cXML response.
public class XmlOrderTests
{
    /// <summary>
    /// A ship-to and buyer that match no seeded customer, so an order using them goes to the
    /// generic web customer (CusNo 20, "Web Customer", in the first test).
    /// </summary>
    private const string NewBuyer = "<ShipTo><Address><Name>Beta Co</Name><PostalAddress><DeliverTo>Bob New</DeliverTo>"
        + "<Street>2 Oak Ave</Street><City>Town</City></PostalAddress></Address></ShipTo>"
        + "<Contact role=\"buyer\"><Name>Bob New</Name><Email>bob@example.com</Email></Contact>";
    /// <summary>
    /// One line of 1000 cards on 2 sheets at 0.04 each; SupplierPartID 12-1 ties it to template job
    /// 12, and 1000 x 0.04 gives the 40.00 the tests expect.
    /// </summary>
    private const string Cards = "<ItemOut quantity=\"1000\" sheets=\"2\" lineNumber=\"1\"><ItemID><SupplierPartID>12-1</SupplierPartID></ItemID>"
        + "<ItemDetail><UnitPrice><Money>0.04</Money></UnitPrice><UnitOfMeasure>EA</UnitOfMeasure><Description>Cards for Bob</Description></ItemDetail></ItemOut>";

    // Template 12 (JobID 1): cards at 500 (sheets by order, Covrg 2) with a cutting service costing 0.01 and
    // priced 0.03 a card; customer 500 (tax 1: 8.25%) with buyer ann@example.com and ship-to Acme; last web order 41.
    private static void Setup()
    {
        // Two Jobs rows are inserted, so the jobs the tests post get JobID 3 and then 4; both
        // Items rows share ItemNo 1 under JobID 1, one the printed line and one its cutting
        // service.
        SiteHost.Exec(
            "INSERT INTO ServiceCategories (CatNo, CatName) VALUES (401, 'Bindery')",
            "INSERT INTO Services (SerNo, CatNo, Name, QtyBy, CostBy, PriceBy, QBreak1, QCost1, QPrice1) VALUES (501, 401, 'Cutting', 1, 2, 3, 1, 1, 3)",
            "INSERT INTO Jobs (JobNo, JobType, Title) VALUES (12, 2, 'Cards')",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Sheets, Covrg, Cost, Price, Note) VALUES (1, 1, 0, 'Business cards', 500, 1, 2, 5, 15, 'Round corners')",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Cost, Price) VALUES (1, 1, 501, 500, 5, 15)",
            "INSERT INTO Taxes (No, Name, TaxPercent) VALUES (1, 'State', 82500)",
            "INSERT INTO Customers (CusNo, Name, Tax) VALUES (500, 'Acme', 1)",
            "INSERT INTO Contacts (CusNo, Type, [First], [Last], Email) VALUES (500, 1, 'Ann', 'Buyer', 'ann@example.com')",
            "INSERT INTO Shipto (CusNo, Type, Attention, Company, Address, TaxBy) VALUES (500, 1, 'Ann Buyer', 'Acme', '1 Main St', 255)",
            "INSERT INTO Jobs (JobNo, JobType) VALUES (41, 4)");
    }

    /// <summary>
    /// The secret goes into the sender credential, header into the request header and items after
    /// it. request names both the request element and its header element, so with "RFQ" there is no
    /// OrderRequestHeader and no orderID; type fills the header's type attribute.
    /// </summary>
    private static string CXml(string secret, string header, string items, string request = "OrderRequest", string type = "new")
    {
        return "<?xml version=\"1.0\"?><!DOCTYPE cXML SYSTEM \"http://xml.cXML.org/schemas/cXML/1.2.014/cXML.dtd\"><cXML payloadID=\"p1\"><Header>"
            + "<Sender><Credential domain=\"NetworkID\"><Identity>store-1</Identity><SharedSecret>" + secret + "</SharedSecret></Credential></Sender>"
            + "</Header><Request><" + request + "><" + request + "Header orderID=\"PO-7\" type=\"" + type + "\">" + header + "</" + request + "Header>"
            + items + "</" + request + "></Request></cXML>";
    }

    // XmlListener.HandleRequest after WebUser.CanXML(): the cXML response, and the saved request (then removed).
    private static string[] Post(string body)
    {
        DataXml dataXml = new DataXml();
        DataBase db = new DataBase();
        string status = "<Status code=\"200\" text=\"OK\" />";
        // DTD processing is ignored and no resolver is set, so the DOCTYPE's external DTD is not
        // fetched when the request is loaded.
        XDocument request = XDocument.Load(XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true }));
        string jobLinkId = dataXml.GetAttrVal(dataXml.GetElement(request, "OrderRequestHeader", "cXML"), "orderID");
        double version = 0;
        DataRow alert = db.GetDataTable("SELECT * FROM CustomerAlerts", "dataset").Rows.Cast<DataRow>().FirstOrDefault(r => r["AlertType"].ToString() == "99");
        if (alert != null)
            version = Convert.ToDouble(alert["AlertText"].ToString());
        string sharedSecret = dataXml.GetElemVal(dataXml.GetElement(request, "Header", "cXML"), "Sender|Credential|SharedSecret");
        string secretKey = "";
        // Before 2019 both sides stay empty, so any secret passes, as the last test shows with
        // version 2018.
        if (version < 2019)
            sharedSecret = "";
        else
        {
            // From 2019 the key comes from the first Web2Print row, so that table needs a row. An
            // empty key becomes null, which the sent secret does not match, so the last test's
            // secret "any" is refused.
            secretKey = db.GetDataTable("SELECT * FROM Web2Print", "dataset").Rows[0]["SecretKey"].ToString();
            if (secretKey == "")
                secretKey = null;
        }
        string newJobNo = "Failed", saved = null;
        if (sharedSecret != secretKey)
            status = "<Status code=\"401\" text=\"Invalid Shared Secret\" />";
        else
        {
            // Creates the job from the request, then RepriceJob recomputes it; in the first test
            // the order's price of 40 stays and the cost becomes 10, the service's 0.01 at
            // quantity 1000.
            OrderRequestResponse order = dataXml.AddJobFromXML(request, WebConfig.GetNewJobType(), Files.JobDocumentPath(), WebConfig.GetDefCSRNo(), "", "");
            newJobNo = order.newJobNo;
            new ItemPrice().RepriceJob(order.newJobId, true);
            // The request is saved under Files.JobRequestPath() but read back from the site's
            // JobRequests folder, so the two must be the same place. The file is deleted after
            // reading so later posts start clean, and saved stays null when no file is found.
            request.Save(Path.Combine(Files.JobRequestPath(), newJobNo + ".xml"));
            string file = Path.Combine(SiteHost.SiteDir, "JobRequests", newJobNo + ".xml");
            saved = File.Exists(file) ? File.ReadAllText(file) : null;
            File.Delete(file);
        }
        // Only a refused request leaves newJobNo as "Failed", and the order id in the response is
        // then replaced too.
        if (newJobNo == "Failed")
            jobLinkId = "Failed";
        // The asserted responses show that FormatTag ends the PlanJobID tag with a line break.
        return new[] { "<Response>" + status + dataXml.FormatTag("PlanJobID", newJobNo) + "<JobLinkID>" + jobLinkId + "</JobLinkID></Response>", saved };
    }

    // The values of the first row, separated by " | ".
    private static string Row(string sql)
    {
        DataTable dt = new DataBase().GetDataTable(sql);
        // An empty result gives "", and a null column joins as empty text, as in "42 | " in the
        // last test.
        return dt.Rows.Count == 0 ? "" : string.Join(" | ", dt.Rows[0].ItemArray);
    }

    [Fact]
    public void OrderRequest_BecomesAWebOrderCopiedFromItsTemplate_Priced_AndSaved()
    {
        // Run returns the response and the saved request followed by five query rows, so r[0] and
        // r[1] come from Post and r[2] onward from Row.
        string[] r = SiteHost.Get().Run(() =>
        {
            Setup();
            string[] answer = Post(CXml("secret", NewBuyer, Cards));
            return answer.Concat(new[]
            {
                Row("SELECT JobType, JobNo, CusNo, BuyerNo, ShiptoNo, CSRNo, Title, WebJobID, WebSiteID, Subtotal, Cost, Balance FROM Jobs WHERE JobID = 3"),
                Row("SELECT Customers.Name, Contacts.Email, Shipto.Company FROM Customers, Contacts, Shipto "
                    + "WHERE Customers.CusNo = 20 AND Contacts.ContactNo = 2 AND Shipto.ShiptoNo = 2 AND Contacts.CusNo = 20 AND Shipto.CusNo = 20"),
                Row("SELECT ItemNo, Description, ChargeQty, Sheets, Cost, Price FROM Items WHERE JobID = 3 AND SerNo = 0"),
                Row("SELECT ItemNo, ChargeQty, Cost, Price FROM Items WHERE JobID = 3 AND SerNo = 501"),
                Row("SELECT Note FROM Items WHERE JobID = 3 AND SerNo = 0")
            }).ToArray();
        });

        Assert.Equal("<Response><Status code=\"200\" text=\"OK\" /><PlanJobID>WebOrder 42</PlanJobID>\r\n<JobLinkID>PO-7</JobLinkID></Response>", r[0]);
        Assert.Contains("<SupplierPartID>12-1</SupplierPartID>", r[1]);
        // JobNo 42 follows web order 41, WebJobID takes the orderID PO-7 and WebSiteID the sender
        // identity store-1. The subtotal of 40 is 1000 x 0.04, and the cost of 10 is 1000 x 0.01
        // from the cutting service.
        Assert.Equal("4 | 42 | 20 | 2 | 2 | 101 | PO-7 | PO-7 | store-1 | 40 | 10 | 40", r[2]);
        Assert.Equal("Web Customer | bob@example.com | Beta Co", r[3]);
        // The order's price (1000 x 0.04) stays; the cost is the service's at the new quantity.
        Assert.Equal("1 | Cards for Bob | 1000 | 2 | 10 | 40", r[4]);
        Assert.Equal("1 | 1000 | 10 | 40", r[5]);
        // The note lists each value changed from the template with its old value, and the
        // template's own note comes last.
        Assert.StartsWith("WEB ORDER: \r\n- Quantity: 1000 (was 500)\r\n- Sheets: 2 (was 1)\r\n- Price: 40.00", r[6]);
        Assert.EndsWith("TEMPLATE NOTE:\r\nRound corners", r[6]);
    }

    [Fact]
    public void OrderOfAKnownCustomer_FindsItByIdOrBuyerEmail_WithItsBuyerShipToAndTax()
    {
        string[] jobs = SiteHost.Get().Run(() =>
        {
            Setup();
            // Without a UnitPrice, the line is priced from the template's services.
            string item = Cards.Replace("<UnitPrice><Money>0.04</Money></UnitPrice>", "");
            string acme = "<ShipTo><Address><Name>Acme</Name><PostalAddress><DeliverTo>Ann Buyer</DeliverTo><Street>1 Main St</Street>"
                + "</PostalAddress></Address></ShipTo><Contact><Name>Ann Buyer</Name><Email>ann@example.com</Email></Contact>";
            // The CustomerID extrinsic picks customer 500 directly; the next post sends only the
            // buyer email, which matches Ann's contact.
            Post(CXml("secret", acme + "<Extrinsic name=\"SiteIntegration-CustomerID\">500</Extrinsic>", item));
            Post(CXml("secret", "<Contact><Name>Ann Buyer</Name><Email>ann@example.com</Email></Contact>", item));
            return new[]
            {
                Row("SELECT JobNo, CusNo, BuyerNo, ShiptoNo, TaxNo, Subtotal, Tax, Balance FROM Jobs WHERE JobID = 3"),
                Row("SELECT JobNo, CusNo, BuyerNo, ShiptoNo FROM Jobs WHERE JobID = 4"),
                Row("SELECT Count(*) FROM Contacts") + " " + Row("SELECT Count(*) FROM Shipto") + " " + Row("SELECT Count(*) FROM Customers")
            };
        });

        // Without a price in the order the line is priced from the template's services: 1000 x 0.03, tax 8.25%.
        Assert.Equal("42 | 500 | 1 | 1 | 1 | 30 | 2.48 | 32.48", jobs[0]);
        // The second job finds the customer and buyer by email, but with no ship-to sent it gets
        // ShiptoNo 0.
        Assert.Equal("43 | 500 | 1 | 0", jobs[1]);
        // Contacts and ship-tos stay at one each, so neither post added a duplicate.
        Assert.Equal("1 1 3", jobs[2]);
    }

    [Fact]
    public void Rfq_BecomesAWebQuote()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Setup();
            return new[]
            {
                Post(CXml("secret", NewBuyer, Cards, "RFQ"))[0],
                Post(CXml("secret", NewBuyer, Cards, "OrderRequest", "RFQ"))[0],
                Row("SELECT JobType, JobNo FROM Jobs WHERE JobID = 4")
            };
        });

        // An RFQ has no OrderRequestHeader, so no orderID is read; quotes are numbered 1, 2, apart
        // from the web orders.
        Assert.Contains("<PlanJobID>WebQuote 1</PlanJobID>\r\n<JobLinkID></JobLinkID>", r[0]);
        Assert.Contains("<PlanJobID>WebQuote 2</PlanJobID>\r\n<JobLinkID>PO-7</JobLinkID>", r[1]);
        // The quote has JobType 5, where web orders have 4.
        Assert.Equal("5 | 2", r[2]);
    }

    [Fact]
    public void ItemWithoutTemplate_IsAddedAsAnUnpricedLineWithTheOrderPriceInItsNote()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Setup();
            // Part 99-1 matches no template job, and the description is changed to Posters.
            Post(CXml("secret", NewBuyer, Cards.Replace("12-1", "99-1").Replace("Cards for Bob", "Posters")));
            return new[]
            {
                Row("SELECT ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Note FROM Items WHERE JobID = 3"),
                Row("SELECT Count(*) FROM Items WHERE JobID = 3"),
                Row("SELECT Subtotal, Balance FROM Jobs WHERE JobID = 3")
            };
        });

        // The line gets SubNo 0, SerNo 0 and Price 0.0001, while the order's 1000 x 0.04 = 40.00
        // appears only in its note.
        Assert.Equal("1 | 0 | 0 | Posters | 1000 | 0.0001 | WEB ORDER: \r\n- Price: 40.00", r[0]);
        Assert.Equal("1", r[1]);
        // The job subtotal is that 0.0001, with a balance of 0.
        Assert.Equal("0.0001 | 0", r[2]);
    }

    [Fact]
    public void ItemWithNumberedUrls_KeepsThemAsItsOwnDocuments_AndTheNextItemGetsItsOwnUrl()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Setup();
            // A unique temporary folder holds three small files, and their file: URLs are put into
            // the order.
            string dir = Path.Combine(Path.GetTempPath(), "xmlorder-docs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "a.pdf", "b.pdf", "c.pdf" })
                File.WriteAllText(Path.Combine(dir, name), name);
            string url = new Uri(dir).AbsoluteUri + "/";
            // The first item carries a.pdf in URL and b.pdf in the URL1 extrinsic; the second item
            // carries c.pdf.
            string first = Cards.Replace("<ItemDetail>", "<ItemDetail><URL>" + url + "a.pdf</URL><Extrinsic name=\"URL1\">" + url + "b.pdf</Extrinsic>");
            Post(CXml("secret", NewBuyer, first + Cards.Replace("<ItemDetail>", "<ItemDetail><URL>" + url + "c.pdf</URL>")));
            // The folder is removed after posting, and each stored sample path is then deleted as
            // well.
            Directory.Delete(dir, true);
            DataTable docs = new DataBase().GetDataTable("SELECT Items.ItemNo, Samples.Path FROM Samples INNER JOIN Items ON Samples.ItemID = Items.ItemID WHERE Items.JobID = 3 ORDER BY Items.ItemNo, Samples.Path");
            foreach (DataRow d in docs.Rows)
                File.Delete(d[1].ToString());
            return new[] { Row("SELECT Note FROM Items WHERE JobID = 3 AND SerNo = 0 AND ItemNo = 2") }
                .Concat(docs.Rows.Cast<DataRow>().Select(d => d[0] + " " + Path.GetFileName(d[1].ToString()))).ToArray();
        });

        // The second item's note ends with its own URL, c.pdf.
        Assert.EndsWith("/c.pdf", r[0]);
        // Ordered by item and path, item 1 holds a.pdf and b.pdf, and item 2 holds only c.pdf.
        Assert.Equal(new[] { "1 a.pdf", "1 b.pdf", "2 c.pdf" }, r.Skip(1));
    }

    [Fact]
    public void WrongSharedSecret_IsRefusedWithoutAJob_UnlessTheExportVersionIsBefore2019()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Setup();
            // The site stores the key "secret" with a version from 2019 on, so "wrong" is refused.
            string[] refused = Post(CXml("wrong", NewBuyer, Cards));
            string jobs = Row("SELECT Count(*) FROM Jobs");
            SiteHost.Exec("UPDATE Web2Print SET SecretKey = ''");
            string noKey = Post(CXml("any", NewBuyer, Cards))[0];
            SiteHost.Exec("UPDATE CustomerAlerts SET AlertText = '2018' WHERE AlertType = 99");
            return new[] { refused[0], refused[1], jobs, Post(CXml("wrong", NewBuyer, Cards))[0], Row("SELECT JobNo, WebJobID FROM Jobs WHERE JobID = 3"), noKey };
        });

        Assert.Equal("<Response><Status code=\"401\" text=\"Invalid Shared Secret\" /><PlanJobID>Failed</PlanJobID>\r\n<JobLinkID>Failed</JobLinkID></Response>", r[0]);
        Assert.Null(r[1]);
        // Only the two Setup jobs exist, and no request file was saved.
        Assert.Equal("2", r[2]);
        // With no key stored, no secret is taken.
        Assert.Contains("Invalid Shared Secret", r[5]);
        // Before 2019 the secret is not checked, and the web ids are not kept.
        Assert.Contains("<PlanJobID>WebOrder 42</PlanJobID>", r[3]);
        // JobID 3 is the 2018 post's job, since both refused posts made none.
        Assert.Equal("42 | ", r[4]);
    }
}
