/*
 * Checks the pricing code against a small catalogue that Setup writes into each test's new
 * database. Every test runs Setup and the calls it tests inside one SiteHost.Run lambda, so the
 * rows, the pricing calls and the read-back queries share that test's database file in the site's
 * domain. Answers come back as XML, HTML, decimals or saved rows. Rows flattens price-list XML and
 * Cells flattens HTML report rows into one string each, so a single Assert.Equal compares a whole
 * answer.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// Job 6 (Listener todo=GetItemPrice: ItemPrice.GetPriceList, GetXml) and job 17 (RepriceJob, CalculateTotal,
// GetItemPrice, PriceOneJob/PriceAllJobs, CompareCostPrice), run in the site's domain as the pages call them.
public class PricingTests
{
    // Template 12 (JobID 1): 1 cards with a cutting service (saved cost 8, price 15 at 500), 2 flyers on paper
    // 10 up through a digital press, 3 cards priced by price table 7, 4 and 5 locked (Mix) cards at 500 and
    // 1000, 6 a booklet of two subitems. Orders 7 (JobID 2, tax 1, shipping 5, discount -2, paid -10) and 8.
    private static void Setup()
    {
        // The DELETEs run first so the markup rows and waste levels 0 and 1 written here are the
        // only ones the pricing reads. Jobs get JobID 1, 2 and 3 in insert order, which is what
        // the Items rows refer to. An item's SerNo 0 row is its line item, and the rows after it
        // with the same ItemNo are its services. A failing statement throws from Exec and stops
        // the test.
        SiteHost.Exec(
            "DELETE FROM MarkupTable",
            "INSERT INTO MarkupTable (No, Markup1, Markup2) VALUES (0, 5, 20)",
            "INSERT INTO MarkupTable (No, Markup1, Markup2) VALUES (1, 100, 50)",
            "DELETE FROM WasteTable WHERE [Level] < 2",
            "INSERT INTO WasteTable ([Level], Setup, Waste1) VALUES (0, 0, 1000)",
            "INSERT INTO WasteTable ([Level], Setup, Waste1) VALUES (1, 25, 500)",
            "INSERT INTO ServiceCategories (CatNo, CatName) VALUES (401, 'Bindery')",
            "INSERT INTO Services (SerNo, CatNo, Name, QtyBy, CostBy, Unit, PriceBy, Markup, SetFor1, SetCost1, "
                + "QBreak1, QCost1, QPrice1, QBreak2, QCost2, QPrice2, QBreak3, QCost3, QPrice3) "
                + "VALUES (501, 401, 'Cutting', 1, 2, 2, 2, 1, 1, 500, 1, 1000, 2000, 1000, 800, 1600, 5000, 600, 1200)",
            "INSERT INTO Services (SerNo, CatNo, Name, CostBy, Unit, PriceBy, QBreak1, QCost1) VALUES (110, 110, 'Gloss', 2, 2, 2, 1, 5000)",
            "INSERT INTO Services (SerNo, CatNo, Name, Colors, QtyBy, WasteBy, CostBy, PriceBy, QBreak1, QCost1, QPrice1) "
                + "VALUES (301, 301, 'Digital', 4, 8, 1, 2, 3, 1, 10, 50)",
            "INSERT INTO ServicePriceTables (SerNo, Opt1, SizeByCell, Cell1_0, Cell2_0, Cell1_1, Cell2_1) VALUES (7, 1, 3, 500, 1000, 150000, 250000)",
            "INSERT INTO Jobs (JobNo, JobType, Title) VALUES (12, 2, 'Cards')",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Sheets, Cost, Price) VALUES (1, 1, 0, 'Business cards|500', 500, 1, 8, 15)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Cost, Price) VALUES (1, 1, 501, 500, 8, 15)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Sheets) VALUES (1, 2, 0, 'Flyers', 500, 1)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Up, Side1) VALUES (1, 2, 110, 10, 4)",
            "INSERT INTO Items (JobID, ItemNo, SerNo) VALUES (1, 2, 301)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Sheets, Side2, Out) VALUES (1, 3, 0, 'Table cards', 500, 1, 4, 7)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty) VALUES (1, 3, 501, 500)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Side1, Mix, Cost, Price) VALUES (1, 4, 0, 'Locked', 500, 5, 1, 5, 12)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty) VALUES (1, 4, 501, 500)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, Description, ChargeQty, Side1, Mix, Cost, Price) VALUES (1, 5, 0, 'Locked 1000', 1000, 5, 1, 8, 20)",
            "INSERT INTO Items (JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price) VALUES (1, 6, 1, 0, 'Booklet|Cover', 100, 10)",
            "INSERT INTO Items (JobID, ItemNo, SubNo, SerNo, Description, ChargeQty, Price) VALUES (1, 6, 2, 0, 'Inside', 100, 15)",
            "INSERT INTO Taxes (No, Name, TaxPercent, TaxShipping) VALUES (1, 'State', 82500, 1)",
            "INSERT INTO Jobs (JobNo, JobType, TaxNo, Shipping, Discount, Paid) VALUES (7, 0, 1, 5, -2, -10)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Cost, Price, Bleed) VALUES (2, 1, 0, 1, 50, 100, 0)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Cost, Price, Bleed) VALUES (2, 2, 0, 1, 20, 50, 1)",
            "INSERT INTO Jobs (JobNo, JobType, TaxNo, Shipping) VALUES (8, 0, 1, 5)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Price) VALUES (3, 1, 0, 1, 40)",
            "INSERT INTO Items (JobID, ItemNo, SerNo, ChargeQty, Price) VALUES (3, 2, 0, 1, 0)");
    }

    // The price rows of Listener's answer: "quantity=price", then "/each", " #item" and " description" when
    // given, amounts without trailing zeros.
    private static string Rows(string xml)
    {
        // Each PriceRow becomes one token. decimal.Parse followed by the 0.#### format drops
        // trailing zeros and rounds to four places, so 16.80 reads 16.8 and 25/700 reads 0.0357. A
        // missing Each, ItemNo or Description adds nothing, which is why a locked item with no
        // price shows only "2500=0 12-4".
        return string.Join(" ", XDocument.Parse(xml).Root.Elements("PriceRow").Select(r => r.Element("Quantity").Value + "="
            + decimal.Parse(r.Element("Price").Value).ToString("0.####")
            + (r.Element("Each") == null ? "" : "/" + decimal.Parse(r.Element("Each").Value).ToString("0.####"))
            + (r.Element("ItemNo") == null ? "" : " #" + r.Element("ItemNo").Value)
            + (r.Element("Description") == null ? "" : " " + r.Element("Description").Value)));
    }

    // The cells of an HTML report's row (0 is the header), numbers without trailing zeros.
    private static string Cells(string html, int row)
    {
        // The lazy (.*?) keeps each match inside one row, and indexing Matches throws if the
        // report has fewer rows than asked.
        string tr = Regex.Matches(html, "<tr>(.*?)</tr>")[row].Groups[1].Value;
        // Cells that parse as decimals are re-formatted, so 16.80 and 16.8000 both read 16.8; text
        // such as "Bindery: Cutting" stays as written.
        return string.Join(" ", Regex.Matches(tr, "<t[dh]>(.*?)</t[dh]>").Cast<Match>()
            .Select(m => decimal.TryParse(m.Groups[1].Value, out decimal d) ? d.ToString("0.####") : m.Groups[1].Value));
    }

    [Fact]
    public void PriceList_PricesTheItemAtEachQuantityFromItsServices()
    {
        // Setup must run inside the lambda, because the fresh database only exists within this
        // Run; only the XML string comes back.
        string xml = SiteHost.Get().Run(() =>
        {
            Setup();
            // At 500 the cost is 5.00 + 0.5 x 8.00 = 9.00 and the markup 100 - (9-5)/15 x 50 =
            // 86.67%, giving 16.80. At 1000, 13.00 x 1.7333 = 22.533 is expected as 22.54. At 2500
            // the 6.00 break gives 20.00 at 50%, so 30. Each is price over quantity: 16.8/500 =
            // 0.0336.
            return new ItemPrice().GetPriceList("Template", "12-1", "500,1000,2500", "0").GetXml();
        });

        // Cutting costs 5.00 set-up plus the rate per 1000 of the first break at or above the quantity (8.00
        // up to 1000, 6.00 up to 5000), marked up by MarkupTable row 1 interpolated on the cost (100% at 5, 50% at 20).
        Assert.Equal("500=16.8/0.0336 1000=22.54/0.0225 2500=30/0.012", Rows(xml));
    }

    [Fact]
    public void PriceList_WithRounding_TakesTheIncrementOfTheLastThresholdAtOrBelowThePrice()
    {
        string xml = SiteHost.Get().Run(() =>
        {
            Setup();
            // Opt2 = 1 on the line item is the only change from the test above, and it moves the
            // 1000-card price from 22.54 to 22.55.
            SiteHost.Exec("UPDATE Items SET Opt2 = 1 WHERE JobID = 1 AND ItemNo = 1 AND SerNo = 0");
            return new ItemPrice().GetPriceList("Template", "12-1", "1000", "0").GetXml();
        });

        // 22.54 lies between the thresholds 10.00 and 100.00 (CustomerAlerts 254): rounded up in steps of 5 cents.
        Assert.Equal("1000=22.55/0.0226", Rows(xml));
    }

    [Fact]
    public void PriceList_WithoutQuantity_ListsTheSavedPriceOfTheSubitemsUnderTheLineItem()
    {
        string xml = SiteHost.Get().Run(() =>
        {
            Setup();
            // An empty quantity list gives one row built from the saved subitems: 10 + 15 = 25 at
            // their quantity 100, labelled with the text before '|' in subitem 1's Description.
            return new ItemPrice().GetPriceList("Template", "12-6", "", "0").GetXml();
        });

        Assert.Equal("100=25/0.25 #6 Booklet", Rows(xml));
    }

    [Fact]
    public void PriceList_OfALockedItem_GivesTheSavedItemOfThatQuantityOrNoPrice()
    {
        string[] xml = SiteHost.Get().Run(() =>
        {
            Setup();
            // Item 4 is locked, so a quantity is answered from a saved locked item of that
            // quantity. 1000 finds item 5 (price 20, each 0.02). 2500 matches none and gets price
            // 0, with the item's own reference as description.
            return new[]
            {
                new ItemPrice().GetPriceList("Template", "12-4", "1000", "0").GetXml(),
                new ItemPrice().GetPriceList("Template", "12-4", "2500", "0").GetXml()
            };
        });

        Assert.Equal("1000=20/0.02 #5 Locked 1000", Rows(xml[0]));
        Assert.Equal("2500=0 12-4", Rows(xml[1]));
    }

    [Fact]
    public void PriceList_OfATablePricedItem_TakesTheTableRowAtOrAboveTheQuantity()
    {
        string xml = SiteHost.Get().Run(() =>
        {
            Setup();
            // Table 7 has rows for 500 (15) and 1000 (25). 700 has no row of its own, so it takes
            // the 1000 row, and each is 25/700 = 0.0357.
            return new ItemPrice().GetPriceList("Template", "12-3", "500,700,1000", "0").GetXml();
        });

        Assert.Equal("500=15/0.03 700=25/0.0357 1000=25/0.025", Rows(xml));
    }

    [Fact]
    public void RepriceJob_SavesPaperSheetsWithTheWasteTableSetupAndRunWaste()
    {
        string saved = SiteHost.Get().Run(() =>
        {
            Setup();
            new ItemPrice().RepriceJob(1, true);
            DataBase db = new DataBase();
            return db.GetFieldT("SELECT ChargeQty FROM Items WHERE JobID = 1 AND SerNo = 110") + " "
                + db.GetFieldT("SELECT Out FROM Items WHERE JobID = 1 AND SerNo = 301") + " "
                + db.GetFieldD("SELECT Price FROM Items WHERE JobID = 1 AND ItemNo = 2 AND SerNo = 0");
        });

        // 500 cards 10 up are 50 sheets, plus 25 set-up sheets and 5% run waste (3): 78 sheets and impressions,
        // paper 78 x 50.00/1000 = 3.90 and press 78 x 0.50 = 39.00.
        Assert.Equal("78 78 42.9", saved);
    }

    [Fact]
    public void RepriceJob_PerSheetTwoSidedItem_CountsBothSidesForAServiceBySides()
    {
        string saved = SiteHost.Get().Run(() =>
        {
            Setup();
            // Opt1 = 7 on the flyer line item and Side2 = 4 on its paper make the item two-sided
            // per sheet. The added Proofing service should then charge 2, one per side, at 3.00
            // each for a price of 6.
            SiteHost.Exec(
                "INSERT INTO Services (SerNo, CatNo, Name, QtyBy, CostBy, PriceBy, QBreak1, QCost1, QPrice1) VALUES (502, 401, 'Proofing', 2, 2, 3, 1, 100, 300)",
                "UPDATE Items SET Opt1 = 7 WHERE JobID = 1 AND ItemNo = 2 AND SerNo = 0",
                "UPDATE Items SET Side2 = 4 WHERE JobID = 1 AND ItemNo = 2 AND SerNo = 110",
                "INSERT INTO Items (JobID, ItemNo, SerNo) VALUES (1, 2, 502)");
            new ItemPrice().RepriceJob(1, true);
            DataBase db = new DataBase();
            return db.GetFieldT("SELECT ChargeQty FROM Items WHERE JobID = 1 AND SerNo = 502") + " "
                + db.GetFieldD("SELECT Price FROM Items WHERE JobID = 1 AND SerNo = 502");
        });

        Assert.Equal("2 6", saved);
    }

    [Fact]
    public void RepriceJob_SavesSubtotalTaxOfTaxableItemsAndShippingAndBalance()
    {
        string[] job = SiteHost.Get().Run(() =>
        {
            Setup();
            // RepriceJob returns the subtotal it saved, and both that value and the saved JobsRow
            // are checked. Cost 70 is 50 + 20. Tax is 8.25% of 103.6667 = 8.5525, saved as 8.55.
            decimal subtotal = new ItemPrice().RepriceJob(2);
            DataSets.JobsRow j = new DataBase().GetJobRow(2);
            return new[] { subtotal.ToString(), j.Subtotal + " " + j.Cost + " " + j.Taxable + " " + j.Tax + " " + j.Balance };
        });

        // Taxable: the Bleed 0 item 100 less its share of the discount (2 x 100/150) plus shipping 5 = 103.6667;
        // tax 8.25%; balance 150 - 2 + 5 + 8.55 - 10.
        Assert.Equal("150", job[0]);
        Assert.Equal("150 70 103.6667 8.55 151.55", job[1]);
    }

    [Fact]
    public void RepriceJob_WithAZeroPricedItem_ChargesNoPrinting()
    {
        string job = SiteHost.Get().Run(() =>
        {
            Setup();
            // Job 3 has one item at 40 and one at 0. The expected subtotal and tax are 0 and the
            // balance is the 5.00 shipping alone.
            new ItemPrice().RepriceJob(3);
            DataSets.JobsRow j = new DataBase().GetJobRow(3);
            return j.Subtotal + " " + j.Tax + " " + j.Balance;
        });

        Assert.Equal("0 0 5", job);
    }

    [Fact]
    public void GetItemPrice_PricesAtTheNewQuantity_ButALockedItemKeepsItsSavedPrice()
    {
        decimal[] prices = SiteHost.Get().Run(() =>
        {
            Setup();
            DataBase db = new DataBase();
            // Item 1 at 1000 prices as in the price-list test, 22.54. Locked item 4 keeps its
            // saved 12, and with the third argument true it is priced anyway, giving the same
            // 22.54 from the same cutting service.
            return new[]
            {
                new ItemPrice().GetItemPrice(db.GetItemID("12-1", 2), 1000),
                new ItemPrice().GetItemPrice(db.GetItemID("12-4", 2), 1000),
                new ItemPrice().GetItemPrice(db.GetItemID("12-4", 2), 1000, true)
            };
        });

        Assert.Equal(new[] { 22.54m, 12m, 22.54m }, prices);
    }

    [Fact]
    public void PriceAllJobs_ReportsTheSavedAndNewCostAndPriceOfEachLineItem()
    {
        string html = SiteHost.Get().Run(() =>
        {
            Setup();
            return new ItemPrice().PriceAllJobs("Template");
        });

        Assert.StartsWith("<h2>Price All Templates</h2><br/><h3>12</h3><table>", html);
        Assert.Equal("ItemNo SubNo Cost NewCost CostDif Price NewPrice PriceDif", Cells(html, 0));
        // Line item 1 compares saved cost 8 with new cost 9 (5.00 + 0.5 x 8.00) and saved price 15
        // with 16.8; each difference is new minus saved.
        Assert.Equal("1 0 8 9 1 15 16.8 1.8", Cells(html, 1));
    }

    [Fact]
    public void CompareCostPrice_ReportsEachServiceOfTheItemAtTheNewQuantity()
    {
        string html = SiteHost.Get().Run(() =>
        {
            Setup();
            ItemPrice ip = new ItemPrice();
            // The report is not taken from the call's return. It is read from the non-public
            // PriceInfo field through reflection. Its Cutting row keeps the saved ChargeQty 500,
            // cost 8 and price 15, and sets them against 13 (5.00 + 8.00) and 22.54 at 1000.
            ip.CompareCostPrice(1, 1, 0, 1000);
            return (string)typeof(ItemPrice).GetField("PriceInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ip);
        });

        Assert.Equal("Service ActualTime ChargeTime TimeCost ActualQty ChargeQty MatCost Cost NewCost CostDif Price NewPrice PriceDif", Cells(html, 0));
        Assert.Equal("Bindery: Cutting 0 0 0 0 500 0 8 13 5 15 22.54 7.54", Cells(html, 1));
    }
}
