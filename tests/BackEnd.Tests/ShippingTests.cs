/*
 * Tests ShippingApi the way the ShipStation and ShipApi listener pages call it, each test on the
 * fresh database that SiteHost.Run gives. Data writes one invoice with three shipments, and each
 * test then runs an export or a ship notice. Exports are parsed and compared by their order or
 * shipment numbers through Ids. Notices are built by Notice, and their effect is read back through
 * Row as '|'-joined first rows of ShippedItems, Jobs and AuditTrail.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// ShipStationListener.aspx and ShipApiListener.aspx stop at the licence gate here, so these tests call
// ShippingApi the way the pages do, on a new database.
public class ShippingTests
{
    // Invoice 5001 (5% tax on shipping): shipment 7 (ShipStation, ups, no ship-to, two items),
    // 8 (ShipLeap, FEDEX/2DAY, ship-to with a Canadian zip and no country), 9 (ShipStation, same ship-to).
    private static void Data()
    {
        // A shipment is every ShippedItems row with its ShipmentNo, so the ShipID 0 row joins
        // shipment 7 as its second item. ShiptoNo 0 leaves the customer's own address as ship-to.
        // The invoice starts with Tax 5, Shipping 0 and Balance 105, which the notice tests add
        // to.
        SiteHost.Exec(
            "INSERT INTO Customers (CusNo, Name, Address, City, State, Zip, Country) VALUES (100, 'Acme', '1 Main St', 'Springfield', 'IL', '62701', '')",
            "INSERT INTO Contacts (CusNo, First, Last, Phone, Email) VALUES (100, 'Ann', 'Buyer', '555-1000', 'ann@acme.test')",
            "INSERT INTO Shipto (CusNo, Attention, Company, Address, City, State, Zip, Country) VALUES (100, 'Bob', 'Acme West', '9 Oak Rd', 'Ottawa', 'ON', 'K1A 0B1', '')",
            "INSERT INTO Employees (EmpNo, Name, Email) VALUES (1, 'Carl Csr', 'carl@shop.test'), (2, 'Sue Rep', 'sue@shop.test')",
            "INSERT INTO Taxes (No, Name, TaxPercent, TaxShipping) VALUES (1, 'State', 50000, 1)",
            "INSERT INTO Jobs (JobNo, JobType, Title, PO, CusNo, BuyerNo, CSRNo, SRepNo, DateIn, TaxNo, Subtotal, Taxable, Tax, Shipping, Balance) VALUES (5001, 3, 'Cards', 'PO-7', 100, 1, 1, 2, #3/1/2024#, 1, 100, 100, 5, 0, 105)",
            "INSERT INTO Items (JobID, ItemNo, Description, ChargeQty, Price) VALUES (1, 1, 'Cards', 500, 100), (1, 2, 'Flyers', 1000, 50)",
            "INSERT INTO ShippedItems (ShipID, ShipmentNo, ItemID, ItemDes, Weight, QtyShipped, ShipBy, ShippingServiceNo, ShippingIntegrationNo, ShiptoNo, LastModified) VALUES " +
                "(7, 7, 1, 'Cards', 12, 500, 1, 1, 1, 0, #3/5/2024#), (0, 7, 2, 'Flyers', 20, 1000, 1, 1, 1, 0, #3/5/2024#), " +
                "(8, 8, 2, 'Flyers', 20, 1000, 2, 2, 2, 1, #3/6/2024#), (9, 9, 1, 'Cards', 12, 500, 3, 3, 1, 1, #3/7/2024#)");
    }

    private static XDocument Notice(string numberTag, int shipmentNo, string carrier, string service, string cost)
    {
        // The number element is OrderID for ShipStation notices and ShipNo for ShipApi ones. The
        // tracking number is fixed, so saved rows show 1Z999.
        return XDocument.Parse("<ShipNotice><" + numberTag + ">" + shipmentNo + "</" + numberTag + "><TrackingNumber>1Z999</TrackingNumber><Carrier>" + carrier
            + "</Carrier><Service>" + service + "</Service><ShipDate>03/10/2024</ShipDate><ShippingCost>" + cost + "</ShippingCost></ShipNotice>");
    }

    // The first row of a query, values joined by '|' (dates as yyyy-MM-dd); "" when there is none.
    private static string Row(string sql)
    {
        DataTable t = new DataBase().GetDataTable(sql, "dataset");
        // Other values are written with the invariant culture, so amounts read as 6.1 and flags as
        // True whatever the machine's culture.
        return t.Rows.Count == 0 ? "" : string.Join("|", t.Rows[0].ItemArray.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd") : Convert.ToString(v, CultureInfo.InvariantCulture)));
    }

    private static string[] Ids(XDocument xml, string order, string id)
    {
        // Values sort as strings, so shipment numbers come out as 10, 7, 9 rather than in numeric
        // order.
        return xml.Root.Elements(order).Select(o => o.Element(id).Value).OrderBy(v => v).ToArray();
    }

    [Fact]
    public void AuthorizeShipCredentials_TakesTheIntegrationsUserAndPassword_RefusesWrongPasswordOrUnknownIntegration()
    {
        // No Data() rows are written first. Both integration names, the lower-case shipleap
        // included, accept the same user and password. A wrong password and an unknown integration
        // are refused.
        string answers = SiteHost.Get().Run(() =>
        {
            ShippingApi api = new ShippingApi();
            return string.Join("|", api.AuthorizeShipCredentials("user", "secret", "ShipStation"), api.AuthorizeShipCredentials("user", "secret", "shipleap"),
                api.AuthorizeShipCredentials("user", "wrong", "ShipStation"), api.AuthorizeShipCredentials("user", "secret", "Other"));
        });
        Assert.Equal("True|True|False|False", answers);
    }

    [Fact]
    public void ShipStationExport_GivesOneOrderPerShipStationShipment_WithItemsCodesBillToAndShipTo()
    {
        XDocument xml = XDocument.Parse(SiteHost.Get().Run(() =>
        {
            Data();
            return new ShippingApi().GetShipStationOrders("3/1/2024", "3/31/2024");
        }));

        // Only shipments 7 and 9 carry ShippingIntegrationNo 1; shipment 8 belongs to the other
        // integration and is left out.
        Assert.Equal(new[] { "7", "9" }, Ids(xml, "Order", "OrderID"));
        XElement first = xml.Root.Elements("Order").Single(o => o.Element("OrderID").Value == "7");
        XElement second = xml.Root.Elements("Order").Single(o => o.Element("OrderID").Value == "9");
        Assert.Equal("ups:ups_ground", first.Element("ShippingMethod").Value);
        // Shipment 7's two rows become two items whose SKU is the ItemID.
        Assert.Equal(new[] { "1", "2" }, first.Element("Items").Elements("Item").Select(i => i.Element("SKU").Value));
        Assert.Equal("Ann Buyer|Acme|ann@acme.test", string.Join("|", first.Descendants("BillTo").Single().Elements().Where(e => e.Name != "Phone").Select(e => e.Value)));
        // With ShiptoNo 0 the ship-to is the customer's address, and its empty country is expected
        // as us.
        Assert.Equal("Acme|1 Main St|Springfield|62701|us", string.Join("|", new[] { "Company", "Address1", "City", "PostalCode", "Country" }.Select(n => first.Descendants("ShipTo").Single().Element(n).Value)));
        Assert.Equal("stamps_com:usps_priority_mail", second.Element("ShippingMethod").Value);
        // Shipment 9 uses ship-to 1, whose empty country with a Canadian zip is expected as ca.
        Assert.Equal("Bob|Acme West|9 Oak Rd|ca", string.Join("|", new[] { "Name", "Company", "Address1", "Country" }.Select(n => second.Descendants("ShipTo").Single().Element(n).Value)));
    }

    [Fact]
    public void ShipStationExport_GivesAShipmentOnce_WhenItsRowsAreApart()
    {
        XDocument xml = XDocument.Parse(SiteHost.Get().Run(() =>
        {
            Data();
            // Shipment 10 is inserted between shipment 9's two rows, so 9's rows are not adjacent.
            // Shipment 9 is still expected once, with 2 + 2 + 1 = 5 items in all.
            SiteHost.Exec("INSERT INTO ShippedItems (ShipID, ShipmentNo, ItemID, ItemDes, Weight, QtyShipped, ShipBy, ShippingServiceNo, ShippingIntegrationNo, ShiptoNo, LastModified) VALUES (10, 10, 2, 'Flyers', 20, 100, 3, 3, 1, 1, #3/7/2024#), (0, 9, 2, 'Flyers', 20, 100, 3, 3, 1, 1, #3/7/2024#)");
            return new ShippingApi().GetShipStationOrders("3/1/2024", "3/31/2024");
        }));

        Assert.Equal(new[] { "10", "7", "9" }, Ids(xml, "Order", "OrderID"));
        Assert.Equal(5, xml.Descendants("Item").Count());
    }

    [Fact]
    public void ShipStationExport_GivesTheUnitedKingdomAsGB()
    {
        XDocument xml = XDocument.Parse(SiteHost.Get().Run(() =>
        {
            Data();
            SiteHost.Exec("UPDATE Shipto SET Country = 'United Kingdom'");
            // The later window start leaves only shipment 9, so the single ShipTo is ship-to 1,
            // now with United Kingdom.
            return new ShippingApi().GetShipStationOrders("3/7/2024", "3/31/2024");
        }));

        Assert.Equal("GB", xml.Descendants("ShipTo").Single().Element("Country").Value);
    }

    [Fact]
    public void ShipApiExport_SelectsByDatesAndIntegration_ByJobNumber_OrByShipmentNumber()
    {
        string[] answers = SiteHost.Get().Run(() =>
        {
            Data();
            // By dates only the shipleap shipment 8 is returned. By job number 5001, all three
            // shipments are returned whatever their integration. By shipment number, only 9.
            return new[] { new ShippingApi().GetOrders("3/1/2024", "3/31/2024", 0, 0, "shipleap"),
                new ShippingApi().GetOrders("", "", 5001, 0, "shipleap"), new ShippingApi().GetOrders("", "", 0, 9, "shipleap") };
        });
        XDocument byDates = XDocument.Parse(answers[0]);

        Assert.Equal(new[] { "8" }, Ids(byDates, "Shipment", "ShipNo"));
        XElement shipment = byDates.Root.Element("Shipment");
        // The sales rep and CSR names come from Employees through SRepNo 2 and CSRNo 1.
        Assert.Equal("FEDEX|2DAY|Sue Rep|Carl Csr|Acme West|ca", string.Join("|", shipment.Element("ShippingCarrier").Value, shipment.Element("ShippingService").Value,
            shipment.Element("SalesRep").Element("Name").Value, shipment.Element("CSR").Element("Name").Value,
            shipment.Descendants("ShipTo").Single().Element("Company").Value, shipment.Descendants("ShipTo").Single().Element("Country").Value));
        Assert.Equal(new[] { "7", "8", "9" }, Ids(XDocument.Parse(answers[1]), "Shipment", "ShipNo"));
        Assert.Equal(new[] { "9" }, Ids(XDocument.Parse(answers[2]), "Shipment", "ShipNo"));
    }

    [Fact]
    public void ShipStationShipNotify_SavesShipByServiceAndTracking_AddsTheMarkedUpChargeAndItsTaxToTheInvoice()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Data();
            // ShipAmt is the 20.00 cost raised 10%, so 22. The invoice gains 22 shipping and 5%
            // tax on it (1.1): tax 6.1, taxable 122, balance 105 + 22 + 1.1 = 128.1. The audit row
            // holds only these increases.
            bool ok = new ShippingApi().ShipStationUpdateOrder(Notice("OrderID", 7, "fedex", "fedex_ground", "20.00"));
            return new[] { ok.ToString(), Row("SELECT ShipBy, ShippingServiceNo, Tracking, Shipped, ShipAmt, ShippingCost, ShipChargeAdded FROM ShippedItems WHERE ShipID = 7"),
                Row("SELECT Shipping, Tax, Taxable, Balance FROM Jobs"), Row("SELECT JobNo, JobType, Shipping, Tax, Balance FROM AuditTrail") };
        });
        Assert.Equal(new[] { "True", "2|2|1Z999|2024-03-10|22|20|True", "22|6.1|122|128.1", "5001|3|22|1.1|23.1" }, state);
    }

    [Fact]
    public void ShipApiShipNotify_AddsTheChargeOnce_ASecondNoticeAddsNothing()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Data();
            // 10.00 becomes ShipAmt 11, which adds 11 shipping and 0.55 tax: tax 5.55, balance 105
            // + 11.55 = 116.55. The second notice still answers True, but the invoice and the
            // single audit row stay as they were.
            bool ok = new ShippingApi().UpdateOrder(Notice("ShipNo", 8, "UPS", "GROUND", "10.00"), "shipleap");
            bool again = new ShippingApi().UpdateOrder(Notice("ShipNo", 8, "UPS", "GROUND", "10.00"), "shipleap");
            return new[] { ok + "|" + again, Row("SELECT ShipBy, ShippingServiceNo, Tracking, ShipAmt, ShippingCost FROM ShippedItems WHERE ShipID = 8"),
                Row("SELECT Shipping, Tax, Balance FROM Jobs"), Row("SELECT Count(*) FROM AuditTrail") };
        });
        Assert.Equal(new[] { "True|True", "1|1|1Z999|11|10", "11|5.55|116.55", "1" }, state);
    }

    [Fact]
    public void ShipNotify_OnAnOrderWhoseTaxSparesShipping_AddsNoTaxAndNoAuditRow()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Data();
            // With JobType 0 and TaxShipping 0, the 22 is added to shipping, taxable and balance
            // (105 + 22 = 127), tax stays 5, and no audit row is written.
            SiteHost.Exec("UPDATE Jobs SET JobType = 0", "UPDATE Taxes SET TaxShipping = 0");
            new ShippingApi().ShipStationUpdateOrder(Notice("OrderID", 7, "ups", "ups_ground", "20.00"));
            return new[] { Row("SELECT Shipping, Tax, Taxable, Balance FROM Jobs"), Row("SELECT Count(*) FROM AuditTrail") };
        });
        Assert.Equal(new[] { "22|5|122|127", "0" }, state);
    }

    [Fact]
    public void ShipNotify_UnknownCarrierKeepsShipByAndAddsNoMarkup_UnknownShipmentFails()
    {
        string[] state = SiteHost.Get().Run(() =>
        {
            Data();
            // dhl is not a known carrier, so ShipBy and service stay 1 and ShipAmt is the unmarked
            // 20, though tracking is saved. Shipment 99 does not exist, and both notice routes
            // answer False for it.
            bool ok = new ShippingApi().ShipStationUpdateOrder(Notice("OrderID", 7, "dhl", "dhl_express", "20.00"));
            bool unknown = new ShippingApi().ShipStationUpdateOrder(Notice("OrderID", 99, "ups", "ups_ground", "20.00"));
            bool unknownApi = new ShippingApi().UpdateOrder(Notice("ShipNo", 99, "UPS", "GROUND", "10.00"), "shipleap");
            return new[] { ok + "|" + unknown + "|" + unknownApi, Row("SELECT ShipBy, ShippingServiceNo, Tracking, ShipAmt FROM ShippedItems WHERE ShipID = 7") };
        });
        Assert.Equal(new[] { "True|False|False", "1|1|1Z999|20" }, state);
    }
}
