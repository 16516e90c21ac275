/*
 * Tests the job list, the line-item list, single-job XML and job copying, calling DataBase,
 * DataXml, Functions and WebPage directly inside the hosted site. Each test calls Seed to load the
 * same customer, jobs and items. Its body runs inside SiteHost.Get().Run and returns plain strings
 * or flags, and the assertions check those outside the run. The asserts compare serialized XML,
 * HTML or text rows rather than live objects. The copy tests start from the seeded order counter
 * of 41 to predict new job numbers.
 */
using System.Linq;
using Xunit;

/// <summary>
/// Listener.aspx's GetJobList, GetItemList and GetJob (behind the licence gate, so called as the page joins
/// them) and DataBase.PasteJob.
/// </summary>
public class JobListTests
{
    // Customer 100 (buyer 7, ship-to 3): orders 5, 7 and 8 (8 came from web order 12), estimate 4, web order 20,
    // web quote 3; order 9 belongs to customer 200. The order counter (JobTypes 10) stands at 41.
    private static void Seed()
    {
        // The statements run in the order given. Items link to jobs by JobID, so items 1 to 3
        // belong to order 5, item 4 to order 7, items 5 and 6 to estimate 4, and item 7 to order 9
        // of the other customer. The folding rows carry a nonzero SerNo, and those are the rows
        // the item-list test expects to be left out.
        SiteHost.Exec(
            "INSERT INTO Customers (CusNo, Name, Address, City, State, Zip) VALUES (100, 'Acme Print', '1 Main St', 'Springfield', 'IL', '62701')",
            "INSERT INTO Contacts (ContactNo, CusNo, First, Last, Email, Phone, [Password]) VALUES (7, 100, 'Ann', 'Buyer', 'ann@acme.test', '555-0100', 'pw')",
            "INSERT INTO Shipto (ShiptoNo, CusNo, Attention, Company, Address, City, State, Zip) VALUES (3, 100, 'Dock', 'Acme Plant', '9 Mill Rd', 'Peoria', 'IL', '61602')",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo, BuyerNo, ShiptoNo, DateIn, Subtotal, Tax, Balance, Status) VALUES (1, 5, 0, 'Flyers', 100, 7, 3, #03/01/2024#, 100, 8, 108, 2)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo, BuyerNo, DateIn, Balance, Status) VALUES (2, 7, 0, 'Cards', 100, 7, #04/01/2024#, 50, 0)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo, BuyerNo, FromJobType, FromJobNo) VALUES (3, 8, 0, 'Banner', 100, 7, 4, 12)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo, BuyerNo, Subtotal, Discount, Tax) VALUES (4, 4, 1, 'Brochure', 100, 7, 200, -20, 14)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo) VALUES (5, 9, 0, 'Other', 200)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo) VALUES (6, 20, 4, 'Web order', 100)",
            "INSERT INTO Jobs (JobID, JobNo, JobType, Title, CusNo) VALUES (7, 3, 5, 'Web quote', 100)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (1, 1, 1, 0, 0, 'Flyer A5', 500, 60, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (2, 1, 1, 1, 0, 'Flyer insert', 500, 0, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (3, 1, 1, 0, 5, 'Folding', 500, 0, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (4, 2, 1, 0, 0, 'Business card', 1000, 0, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (5, 4, 1, 0, 0, 'Brochure tri-fold', 1000, 200, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (6, 4, 1, 0, 5, 'Folding', 1000, 0, 1)",
            "INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price, Side1) VALUES (7, 5, 1, 0, 0, 'Not theirs', 1, 1, 1)",
            "UPDATE JobTypes SET Name = '41' WHERE JobType = 10");
    }

    [Fact]
    public void JobList_GivesTheCustomersJobsOfTheTypeNewestFirst_AsXmlOrHtml()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            DataBase db = new DataBase();
            // The email here differs in case from the seeded row, so the contact is only found if
            // the text comparison ignores case. Row 0's CusNo, 100, then selects the customer.
            System.Data.DataTable contact = db.GetDataTable("SELECT CusNo, ContactNo FROM Contacts WHERE Email = 'Ann@Acme.test' AND [Password] = 'pw'", "dataset");
            // Only jobs of the order type are asked for. The test expects orders 8, 7 and 5 of
            // customer 100, and not order 9 of customer 200 or the estimate and web jobs.
            System.Data.DataTable jobs = db.GetCusJobList(Functions.GetCellI(contact, "CusNo", 0), db.JobTypeNo("Order"), true);
            // The same table is serialized twice, once as XML and once as an HTML table.
            return new[] { new DataXml().ToXml(jobs), Functions.ToHtmlTable(jobs) };
        });

        // A column name containing # becomes _x0023_ in the XML element name. Splitting on the
        // Order# opening tag and keeping the text up to the next '<' gives each order number in
        // document order; for example "8</Order_x0023_>..." yields "8".
        string[] orders = r[0].Split(new[] { "<Order_x0023_>" }, System.StringSplitOptions.None).Skip(1).Select(s => s.Substring(0, s.IndexOf('<'))).ToArray();
        // The expected order is descending by order number. Order 8 leads even though it was
        // seeded with no DateIn.
        Assert.Equal(new[] { "8", "7", "5" }, orders);
        // Order 8 was seeded with FromJobType 4 and FromJobNo 12, and the 12 appears in its Web#
        // column.
        Assert.Contains("<Web_x0023_>12</Web_x0023_>", r[0]);
        // BuyerNo 7 is joined to the contact's first and last names to fill the Ordered by column.
        Assert.Contains("<Title>Flyers</Title><Cust_x0023_>100</Cust_x0023_><Ordered_x0020_by>Ann Buyer</Ordered_x0020_by><DateIn>03/01/2024</DateIn>", r[0]);
        // a balance shows on orders past status 1 only
        Assert.Contains("<_x0024__x0020_Balance>108</_x0024__x0020_Balance>", r[0]);
        // Order 7 has Balance 50 but status 0, so no cell may hold 50.
        Assert.DoesNotContain(">50<", r[0]);
        // The HTML table keeps the original column headers, # included, in the same column order
        // as the XML.
        Assert.StartsWith("<table><tr><th>Order#</th><th>Web#</th><th>Title</th>", r[1]);
        // A column named HIDE_JOBID must not reach the HTML output.
        Assert.DoesNotContain("HIDE_JOBID", r[1]);
        Assert.Contains("<td>Cards</td>", r[1]);
    }

    [Fact]
    public void ItemList_GivesTheBuyersLineItems_SubItemsUnderTheirItem()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            // a subitem without a description follows one with a description under the same line item
            SiteHost.Exec("INSERT INTO Items (ItemID, JobID, ItemNo, SubNo, SerNo, ChargeQty, Price, Side1) VALUES (8, 1, 1, 2, 0, 500, 0, 1)");
            DataBase db = new DataBase();
            DataXml xml = new DataXml();
            // The filter is built for the order type, customer 100 and buyer 7. ToXmlList receives
            // the names Job and Item with the indexes 0 and 1. As the assertions show, each Job
            // opens with an Item No value such as 5-1, followed by Item elements holding the other
            // columns.
            string items = xml.ToXmlList(db.GetItemList(WebPage.GetJobFilter(db.JobTypeNo("order"), 0, 100, 7), true, false), "Job", 0, "Item", 1, "Title is optional");
            // Customer 300 has no items, so this call covers the empty list.
            string none = xml.ToXmlList(db.GetItemList(WebPage.GetJobFilter(db.JobTypeNo("order"), 0, 300, 0), true, false), "Job", 0, "Item", 1, "");
            return new[] { items, none };
        });

        // Item No joins the job number and the item number, giving 5-1. The main flyer item keeps
        // its price of 60 and shows the status text Schedule.
        Assert.Contains("<Job>\r\n<Item No>5-1</Item No>\r\n<Item>\r\n<Description>Flyer A5</Description>\r\n<Quantity>500</Quantity>\r\n<Price>60</Price>\r\n<DateIn>03/01/2024</DateIn>\r\n<Status>Schedule</Status>\r\n<HIDE_ITEMID>1</HIDE_ITEMID>\r\n</Item>\r\n<Item>\r\n<Description>Flyer insert</Description>", r[0]);
        // The business card was seeded with price 0, and the list shows it as ?.
        Assert.Contains("<Item No>7-1</Item No>\r\n<Item>\r\n<Description>Business card</Description>\r\n<Quantity>1000</Quantity>\r\n<Price>?</Price>", r[0]);
        // Of this buyer's orders only 5 and 7 have items (order 8 has none), so exactly two Job
        // elements appear.
        Assert.Equal(2, r[0].Split(new[] { "<Job>" }, System.StringSplitOptions.None).Length - 1);
        // Equal counts of opening and closing Item tags show that the subitem without a
        // description, added above, did not leave an Item element open.
        Assert.Equal(r[0].Split(new[] { "<Item>" }, System.StringSplitOptions.None).Length, r[0].Split(new[] { "</Item>" }, System.StringSplitOptions.None).Length);
        // The folding rows have a nonzero SerNo, the brochure belongs to an estimate, and the last
        // item belongs to another customer, so none of them may appear.
        Assert.DoesNotContain("Folding", r[0]);
        Assert.DoesNotContain("Brochure", r[0]);
        Assert.DoesNotContain("Not theirs", r[0]);
        // a customer without items gets an empty list, with no job closed that was never opened
        Assert.EndsWith("<rows>\r\n</rows>\r\n", r[1]);
    }

    [Fact]
    public void Job_GivesTheJobWithBillToShipToBuyerAndAllItems_OnlyToItsCustomer()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            DataBase db = new DataBase();
            int jobNo = 0, itemNo = 0, subNo = 0;
            // ParseJobItemNo puts job number 5 into jobNo through the ref argument. The item and
            // sub numbers are not used afterwards.
            db.ParseJobItemNo("5", ref jobNo, ref itemNo, ref subNo, db.JobTypeNo("order"));
            // The job id of order 5 is looked up once for customer 100 and once for customer 200.
            // For the wrong customer, JobToXml must give null.
            return new[] { new DataXml().JobToXml(db.GetJobID(db.JobTypeNo("order"), jobNo, 100), true, true), new DataXml().JobToXml(db.GetJobID(db.JobTypeNo("order"), jobNo, 200), true, true) };
        });

        string xml = r[0];
        Assert.Null(r[1]);

        // The root element carries both the row's JobID and its JobNo.
        Assert.StartsWith("<job JobID=\"1\" JobNo=\"5\">", xml);
        Assert.Contains("<Title>Flyers</Title>", xml);
        Assert.Contains("<Balance>108</Balance>", xml);
        // Carriage returns are removed before matching because the nested, tab-indented XML may
        // break lines with \r\n. CityState joins city, state and zip with spaces.
        Assert.Contains("<BILLTO_ADDRESS>\n\t\t\t<Name>Acme Print</Name>\n\t\t\t<Address>1 Main St</Address>\n\t\t\t<CityState>Springfield IL 62701</CityState>", xml.Replace("\r", ""));
        Assert.Contains("<Company>Acme Plant</Company>", xml);
        Assert.Contains("<CityState>Peoria IL 61602</CityState>", xml);
        Assert.Contains("<BUYER_INFO>\n\t\t\t<Name>Ann Buyer</Name>\n\t\t\t<Email>ann@acme.test</Email>", xml.Replace("\r", ""));
        Assert.Contains("<Description>Flyer A5</Description>", xml);
        Assert.Contains("<Description>Flyer insert</Description>", xml);
        Assert.Contains("<Description>Folding</Description>", xml);
        // The business card belongs to order 7, so only order 5's three items appear, including
        // the subitem and the folding row.
        Assert.DoesNotContain("Business card", xml);
    }

    [Fact]
    public void Job_UnknownNumberOrANumberOfAnotherType_GivesNoJob()
    {
        bool[] none = SiteHost.Get().Run(() =>
        {
            Seed();
            DataBase db = new DataBase();
            DataXml xml = new DataXml();
            int jobNo = 0, itemNo = 0, subNo = 0;
            // An unknown order number returns 0, and JobToXml of id 0 gives null.
            int unknown = db.ParseJobItemNo("99", ref jobNo, ref itemNo, ref subNo, db.JobTypeNo("order"));
            // Number 4 exists only as an estimate, so parsing "4-1" as an order returns 0. The
            // call still fills jobNo with 4 and itemNo with 1 through the refs.
            int estimateAsOrder = db.ParseJobItemNo("4-1", ref jobNo, ref itemNo, ref subNo, db.JobTypeNo("order"));
            return new[] { unknown == 0 && xml.JobToXml(unknown, true, true) == null, estimateAsOrder == 0 && jobNo == 4 && itemNo == 1 };
        });

        Assert.Equal(new[] { true, true }, none);
    }

    [Fact]
    public void PasteJob_CopiesAnEstimateIntoANewOrderWithItsItems_AndMarksItAccepted()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            DataBase db = new DataBase();
            // This copies JobID 4, estimate 4, into job type 0 and returns the new JobID, which
            // the queries below use.
            int newId = db.PasteJob(4, 0);
            return new[]
            {
                Functions.ToTextRows(db.GetDataTable("SELECT JobNo, JobType, FromJobType, FromJobNo, Title, CusNo, Status, Balance FROM Jobs WHERE JobID = " + newId)),
                Functions.ToTextRows(db.GetDataTable("SELECT Description, SerNo, Up FROM Items WHERE JobID = " + newId + " ORDER BY SerNo")),
                db.GetFieldT("SELECT Status FROM Jobs WHERE JobID = 4"),
                db.GetFieldT("SELECT Name FROM JobTypes WHERE JobType = 10"),
                db.GetFieldT("SELECT DateIn FROM Jobs WHERE JobID = " + newId)
            };
        });

        // The copy takes number 42, one past the counter's 41. It records FromJobType 1 and
        // FromJobNo 4, keeps the title and customer, and starts at status 0. Its balance is 194:
        // subtotal 200 plus discount -20 plus tax 14.
        Assert.Equal("42<br/>0<br/>1<br/>4<br/>Brochure<br/>100<br/>0<br/>194", r[0]);
        // Both estimate items are copied and listed by SerNo: the brochure first, then the folding
        // row.
        Assert.Equal("Brochure tri-fold<br/>0<br/>-5<br/>Folding<br/>5<br/>0", r[1]);
        // The source estimate's status changes from unset to 3.
        Assert.Equal("3", r[2]);
        // The new number is written back to JobTypes row 10, so the next order follows from 42.
        Assert.Equal("42", r[3]);
        // The copy's DateIn is the day the copy was made.
        Assert.Equal(System.DateTime.Today, System.DateTime.Parse(r[4]));
    }

    [Fact]
    public void PasteJob_InvoicesShareTheOrderCounter_WebOrdersFollowTheHighest_OnlyEstimatesAndWebJobsAreAccepted()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            DataBase db = new DataBase();
            // Order 5 (JobID 1) is copied into an invoice of type 3, and web quote 3 (JobID 7)
            // into a web order of type 4.
            int invoice = db.PasteJob(1, 3);
            int webOrder = db.PasteJob(7, 4);
            return new[]
            {
                db.GetFieldT("SELECT JobNo FROM Jobs WHERE JobType = 3 AND JobID = " + invoice),
                db.GetFieldT("SELECT JobNo FROM Jobs WHERE JobType = 4 AND JobID = " + webOrder),
                db.GetFieldT("SELECT Status FROM Jobs WHERE JobID = 1"),
                db.GetFieldT("SELECT Status FROM Jobs WHERE JobID = 7")
            };
        });

        // The invoice takes 42 from the order counter. The web order takes 21, one past the
        // highest existing web order, 20. Order 5 keeps status 2, while the web quote's status
        // becomes 3.
        Assert.Equal(new[] { "42", "21", "2", "3" }, r);
    }

    [Fact]
    public void PasteJob_WhenTheOrderCounterCannotBeRead_FailsAndAddsNoJob()
    {
        string[] r = SiteHost.Get().Run(() =>
        {
            Seed();
            // With JobTypes gone, the order counter cannot be read, so PasteJob must throw before
            // it inserts anything.
            SiteHost.Exec("DROP TABLE JobTypes");
            DataBase db = new DataBase();
            string failed = "no";
            try { db.PasteJob(4, 0); } catch (System.Exception) { failed = "yes"; }
            return new[] { failed, db.GetFieldT("SELECT Count(*) FROM Jobs") };
        });

        // Seven jobs were seeded, so a count of 7 shows that no partial copy remained.
        Assert.Equal(new[] { "yes", "7" }, r);
    }
}
