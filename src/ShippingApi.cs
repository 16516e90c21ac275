/*
 * Exports shipment data from the job database as XML for external shipping integrations, and takes
 * ship-notice XML back to record tracking, charge marked-up shipping and adjust job totals. The
 * constructor loads a JSON config that maps, per integration number, numbered carrier "Methods"
 * (with ApiCode and MarkUp) and numbered "Services" (with ApiCode). The export methods query
 * Jet/Access-dialect SQL through OleDb and translate the stored method and service numbers into
 * those ApiCodes. The update methods go the other way: FindShipByNo and FindShippingServiceNo turn
 * incoming codes back into numbers, using the integration number held in ApiProviderNo. That field
 * must therefore be set before either lookup runs. AuthorizeShipCredentials checks an
 * integration's username and password against the ShippingIntegration table.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.OleDb;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ShippingApi
{
    /// <summary>
    /// Resolved when the instance is created, through HttpContext.Current, so a ShippingApi can
    /// only be constructed while an ASP.NET request context is present; outside one, the field
    /// initializer throws before the constructor body runs.
    /// </summary>
    private string ConfigFilePath = HttpContext.Current.Server.MapPath(
    "~/App_Data\\Shipments\\ShippingConfig.txt");

    /// <summary>
    /// Parsed once in the constructor and only read afterwards. It stays null if the file is
    /// missing or is not valid JSON, and then every config lookup throws inside its method's try,
    /// so exports return the exception message and updates return false.
    /// </summary>
    private JObject ConfigJson;
    private DataBase db = new DataBase();
    /// <summary>
    /// Integration number shared between calls on the same instance. GetOrders,
    /// ShipStationUpdateOrder and UpdateOrder assign it, and FindShipByNo and FindShippingServiceNo
    /// use it to choose which config integration to search. It starts at 0 and otherwise keeps
    /// whatever the previous call on this instance left in it.
    /// </summary>
    private int ApiProviderNo;

    public ShippingApi()
    {
        // Import the Api Configuration
        try
        {
            // The file is decoded with the system default ANSI code page, not UTF-8, so the config
            // must be saved in that encoding for non-ASCII ApiCodes to match.
            ConfigJson = JObject.Parse(System.IO.File.ReadAllText(ConfigFilePath, System.Text.Encoding.Default)); 
            ConfigJson.ToString();
        }

        catch (Exception ex)
        {
            // The failure is only logged, so construction still succeeds with ConfigJson left
            // null.
            Files.WriteErrorLog("EXCEPTION(Constructor): " + ex.Message, "_ShippingErrorLog");
        }
    }

    /// <summary>
    /// Builds the "Orders" XML, with one Order per shipment whose integration vendor is "1", for
    /// shipments last modified between StartDate and EndDate. On any failure it logs the error and
    /// returns the exception text instead of XML, so callers receive a string either way.
    /// </summary>
    public string GetShipStationOrders(string StartDate, string EndDate)
    {
        var Connection = new OleDbConnection(db.GetConnectionString());
        // The address columns come from Customers when ShippedItems.ShiptoNo is 0, and otherwise
        // from the ShipTo row. When that country is null or blank, the first character of
        // ShipToZip decides it: "90210" gives 'us' and "K1A 0B1" gives 'ca'. The WHERE clause
        // added next strips '#' from both dates so they stay inside the #...# literals, treats
        // null as empty, and orders by ShipmentNo, which the grouping loop below relies on.
        var SQL = "" +
                    "SELECT ShippedItems.ShipID, ShippedItems.ShipmentNo, Jobs.JobNo, Jobs.PO, Jobs.Title, Jobs.DateIn, " +
                        "\"Ready to Ship\" AS [Job Status], [ShippedItems].[LastModified] AS LastModified, " +
                        "\"MethodAPI: ServiceAPI\" AS ShippingMethod, Jobs.Subtotal AS OrderTotal, Jobs.Tax AS TaxAmount, " + 
                        "ShippedItems.ShipAmt AS ShippingAmount, \"false\" AS Gift, Customers.CusNo AS CustomerCode, Customers.Name AS Company, " +
                        "[Contacts].[First] & \" \" & [Contacts].[Last] AS BillToName, Customers.Name AS BillToCompany, " +
                        "Contacts.Phone AS BillToPhone, Contacts.Email AS BillToEmail, ([Shipto].[Attention]) AS ShipToName, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Name],[Shipto].[Company]) AS ShipToCompany, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Address],[Shipto].[Address]) AS ShipToAddress1, ShipTo.ShipToEmail AS ShipToEmail, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Address2],[Shipto].[Address2]) AS ShipToAddress2, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[City],[Shipto].[City]) AS ShipToCity, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[State],[Shipto].[State]) AS ShipToState, " +
                        " IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Zip],[Shipto].[Zip]) AS ShipToZip, " +
                        "ShipTo.Phone AS ShipToPhone, ShippedItems.ItemID AS ItemSKU, ShippedItems.ItemDes AS ItemName, " +
                        "ShippedItems.Weight AS ItemWeight, \"Ounces\" AS ItemWeightUnits, " +
                        "ShippedItems.QtyShipped, [Items].[Price]/[Items].[chargeqty] AS ItemUnitPrice, " +
                        "ShippedItems.[ShipBy], ShippedItems.ShippingServiceNo, ShippedItems.ShippingIntegrationNo, " +
                        "ShippingIntegration.[Name] AS IntegrationName, ShippingIntegration.[IntegrationVendor], " +
                        " IIf(IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country]) Is Null Or IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country])='',IIf(IsNumeric(Left([ShipToZip],1)),'us','ca'),IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country])) AS ShipToCountry " +
                    "FROM ((((Customers INNER JOIN Jobs ON Customers.CusNo = Jobs.CusNo) " +
                        "LEFT JOIN Contacts ON Jobs.BuyerNo = Contacts.ContactNo) INNER JOIN ((ShipTo RIGHT JOIN ShippedItems ON ShipTo.ShiptoNo = ShippedItems.ShiptoNo) " +
                    "INNER JOIN Items ON ShippedItems.ItemID = Items.ItemID) ON Jobs.JobID = Items.JobID) " +
                    "LEFT JOIN Contacts AS Contacts_1 ON Customers.PayerNo = Contacts_1.ContactNo) " +
                    "INNER JOIN ShippingIntegration ON ShippedItems.ShippingIntegrationNo = ShippingIntegration.No";
        // Create WHERE Clause
        SQL += " WHERE ShippedItems.[LastModified] BETWEEN #" + (StartDate ?? "").Replace("#", "") + "# AND #" + (EndDate ?? "").Replace("#", "") + "# ORDER BY ShippedItems.ShipmentNo";

        try
        {
            var data = db.GetDataTable(SQL, "dataset");
            // Holds the ShipmentNo of the last emitted order, so later rows of the same shipment
            // are skipped. Because it starts at 0, rows with ShipmentNo 0 never produce an order.
            int OldShipmentNo = 0;

            // Create the XML
            XElement OrdersXml = new XElement("Orders");
            XElement ItemsXml;
            // This initial element is only a placeholder. A new Order replaces it before anything
            // is added to OrdersXml.
            XElement OrderXml = new XElement("Order");

            // Loop through the DataSet
            foreach (DataRow row in data.Rows)
            {
                // A fresh Items element is made for every row, but it is only attached when this
                // row starts a new shipment. On all other rows it is discarded.
                ItemsXml = new XElement("Items");

                // The direct cast throws if the column is DBNull or not an Int32. The catch then
                // ends the whole export with the exception message.
                int ShipmentNo = (int)row["ShipmentNo"];

                // Only the first row, in ShipmentNo order, of a shipment whose IntegrationVendor
                // text is "1" builds an Order. Rows of other vendors neither build an order nor
                // advance OldShipmentNo.
                if (ShipmentNo != OldShipmentNo && (row["IntegrationVendor"].ToString() == "1"))
                {
                    // Grab carrier and service codes for 3rd party shipping providers
                    string ShippingMethodCode = (string)ConfigJson["Integrations"]
                        [row["ShippingIntegrationNo"].ToString()]["Methods"]
                            [row["ShipBy"].ToString()]["ApiCode"];

                    // Both codes are read from the config by this row's integration number, under
                    // Methods keyed by ShipBy and Services keyed by ShippingServiceNo. A missing
                    // integration, method or service entry throws and aborts the whole export.
                    string ShippingServiceCode = ConfigJson["Integrations"]
                        [row["ShippingIntegrationNo"].ToString()]["Services"]
                        [row["ShippingServiceNo"].ToString()]["ApiCode"].ToString();

                    string ShipToCountry = row["ShipToCountry"].ToString();

                    // DBNull country text arrives as "" and is sent as "US". Full names containing
                    // "united states", "united kingdom" or "united arab emirates", in any letter
                    // case, are mapped to their two-letter codes. Any other value, including the
                    // SQL fallbacks 'us' and 'ca', goes through StringExt.Truncate with length 2,
                    // and its letter case is left as it is.
                    if ((ShipToCountry.ToLower().Contains("united states")) || (ShipToCountry == ""))
                    {
                        ShipToCountry = "US";
                    }
                    else if (ShipToCountry.ToLower().Contains("united kingdom"))
                    {
                        ShipToCountry = "GB";
                    }
                    else if (ShipToCountry.ToLower().Contains("united arab emirates"))
                    {
                        ShipToCountry = "AE";
                    }
                    else
                    {
                        ShipToCountry = StringExt.Truncate(row["ShipToCountry"].ToString(), 2);
                    }

                    // Slashes are removed after the mapping, so they are stripped from the
                    // two-character form as well.
                    ShipToCountry = ShipToCountry.Replace("/", "");

                    // Parsed with the current culture from the column's string form. A null DateIn
                    // gives "" and throws a FormatException, which ends the export in the catch.
                    DateTime OrderDate = DateTime.Parse(row["DateIn"].ToString());

                    OrderXml = new XElement("Order");
                    // The date keeps only the day, because the time part is the literal text
                    // "12:00". ShippingMethod joins the two config codes with a colon, so method
                    // code "M" and service code "S" become "M:S". OrderTotal, TaxAmount and Gift
                    // are constants here, not the selected Subtotal and Tax values, and PO and
                    // Title travel in CustomField1 and CustomField2.
                    OrderXml.Add(
                        new XElement("OrderID", new XCData(row["ShipmentNo"].ToString())),
                        new XElement("OrderNumber", new XCData(StringExt.Truncate(row["JobNo"].ToString(), 49))),
                        new XElement("OrderDate", new XCData(OrderDate.ToString("MM/dd/yyyy 12:00"))),
                        new XElement("OrderStatus", new XCData(StringExt.Truncate(row["Job Status"].ToString(), 49))),
                        new XElement("LastModified", new XCData(row["LastModified"].ToString())),
                        new XElement("ShippingMethod", new XCData(ShippingMethodCode + ":" + ShippingServiceCode)),
                        new XElement("PaymentMethod", ""),
                        new XElement("OrderTotal", new XCData("0.00")),
                        new XElement("TaxAmount", new XCData("0.00")),
                        new XElement("ShippingAmount", new XCData(row["ShippingAmount"].ToString())),
                        new XElement("CustomerNotes", ""),
                        new XElement("InternalNotes", ""),
                        new XElement("Gift", "false"),
                        new XElement("CustomField1", new XCData(row["PO"].ToString())),
                        new XElement("CustomField2", new XCData(row["Title"].ToString())),
                        new XElement("Customer",
                            new XElement("CustomerCode", new XCData(row["CustomerCode"].ToString())),
                            new XElement("BillTo",
                                new XElement("Name", new XCData(StringExt.Truncate(row["BillToName"].ToString(), 99))),
                                new XElement("Company", new XCData(StringExt.Truncate(row["BillToCompany"].ToString(), 99))),
                                new XElement("Phone", new XCData(StringExt.Truncate(row["BillToPhone"].ToString(), 49))),
                                new XElement("Email", new XCData(StringExt.Truncate(row["BillToEmail"].ToString(), 99)))),
                            new XElement("ShipTo",
                                new XElement("Name", new XCData(StringExt.Truncate(row["ShipToName"].ToString(), 99))),
                                new XElement("Company", new XCData(StringExt.Truncate(row["ShipToCompany"].ToString(), 99))),
                                new XElement("Address1", new XCData(StringExt.Truncate(row["ShipToAddress1"].ToString(), 199))),
                                new XElement("Address2", new XCData(StringExt.Truncate(row["ShipToAddress2"].ToString(), 199))),
                                new XElement("City", new XCData(StringExt.Truncate(row["ShipToCity"].ToString(), 99))),
                                new XElement("State", new XCData(StringExt.Truncate(row["ShipToState"].ToString(), 99))),
                                new XElement("PostalCode", new XCData(StringExt.Truncate(row["ShipToZip"].ToString(), 99))),
                                new XElement("Country", new XCData(ShipToCountry)),
                                new XElement("Phone", new XCData(row["ShipToPhone"].ToString())))));
                }

                // Scans the entire result again for rows of the same shipment, the current row
                // included, so each order lists one Item per ShippedItems row. The work grows with
                // the square of the row count. UnitPrice is always "0.00" and weight units are
                // always "Ounces".
                foreach (DataRow row2 in data.Rows)
                {
                    if ((int)row2["ShipmentNo"] == ShipmentNo && ShipmentNo != OldShipmentNo && (row["IntegrationVendor"].ToString() == "1"))
                    {
                        XElement ItemXml = new XElement("Item",
                            new XElement("SKU", new XCData(row2["ItemSKU"].ToString())),
                            new XElement("Name", new XCData(StringExt.Truncate(row2["ItemName"].ToString(), 199))),
                            new XElement("ImageUrl", ""),
                            new XElement("Weight", new XCData(row2["ItemWeight"].ToString())),
                            new XElement("WeightUnits", "Ounces"),
                            new XElement("Quantity", new XCData(row2["QtyShipped"].ToString())),
                            new XElement("UnitPrice", new XCData("0.00")),
                            new XElement("Location", ""));
                        ItemsXml.Add(ItemXml);
                    }
                }

                // Attaches the collected items and the order in one step, then records the
                // shipment number, so that the remaining rows of this shipment fail all three
                // checks above.
                if ((ShipmentNo != OldShipmentNo)  && (row["IntegrationVendor"].ToString() == "1"))
                {
                    OrderXml.Add(ItemsXml);
                    OrdersXml.Add(OrderXml);
                    OldShipmentNo = ShipmentNo;
                }
            }

            // The generated XML is appended to the "_ShipStationXmlLog" file through the error-log
            // writer on every successful export.
            Files.WriteErrorLog("\n---ShipStationOrderRequest---\n" + OrdersXml.ToString(), "_ShipStationXmlLog");

            return OrdersXml.ToString();
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---\nEXCEPTION(OrderRequest): " + ex.Message, "_ShippingErrorLog");
            // The caller gets the raw exception message where XML was expected, and nothing marks
            // the string as an error.
            return ex.Message;
        }
    }

    /// <summary>
    /// Applies a ship notice whose OrderID carries the shipment number. It writes tracking, ship
    /// date and carrier or service numbers to ShippedItems, then, if no charge has been applied
    /// yet, writes the marked-up charge and adds it to the job's Shipping, Taxable, Tax and
    /// Balance. It returns true on success and false if a step inside the try throws.
    /// </summary>
    public bool ShipStationUpdateOrder(XDocument XmlRequestBody)
    {
        XmlRequestBody.ToString();
        // The element reads before the try are unguarded: a missing element or an unparsable
        // ShipDate throws to the caller instead of returning false. FindJobID returns "0" when the
        // shipment has no items.
        string JobID = FindJobID(XmlRequestBody.XPathSelectElement("ShipNotice/OrderID").Value);
        int ShipmentNo = 0;
        // A non-numeric OrderID leaves ShipmentNo at 0, so every following query and update
        // targets shipment 0.
        int.TryParse(XmlRequestBody.XPathSelectElement("ShipNotice/OrderID").Value, out ShipmentNo);
        string TrackingNo = XmlRequestBody.XPathSelectElement("ShipNotice/TrackingNumber").Value;
        string ShippingMethod = XmlRequestBody.XPathSelectElement("ShipNotice/Carrier").Value;
        string ShippingService = XmlRequestBody.XPathSelectElement("ShipNotice/Service").Value;
        DateTime ShipDate = DateTime.Parse(XmlRequestBody.XPathSelectElement("ShipNotice/ShipDate").Value);
        decimal ShippingCost = 0;
        // An empty or non-numeric ShippingCost becomes 0, which gives a 0 charge and a 0 tax
        // further on.
        decimal.TryParse(XmlRequestBody.XPathSelectElement("ShipNotice/ShippingCost").Value, out ShippingCost);

        // Matches only the shipment's row whose ShipID equals its ShipmentNo. That single row
        // carries the ShipChargeAdded flag and the integration number.
        string SelectClause = "SELECT * FROM ShippedItems WHERE ShipmentNo = " 
            + ShipmentNo + " AND ShipID = " + ShipmentNo;
        var ShippingDataTable = db.GetDataTable(SelectClause, "dataset");
        
        // Getting Shipping Column No to check if A shipping charge has been added
        bool ShipChargeAdded = false;
        // If several rows come back, the last one wins. If none come back, ShipChargeAdded stays
        // false and ApiProviderNo keeps its previous value.
        foreach (DataRow row in ShippingDataTable.Rows)
        {
            // bool.TryParse only accepts the text "True" or "False" in any letter case. Any other
            // stored text, such as "1", parses as false and lets the charge block run.
            bool.TryParse(row["ShipChargeAdded"].ToString(), out ShipChargeAdded);
            // This must run before FindShipByNo and FindShippingServiceNo, because they search the
            // config under ApiProviderNo. A non-numeric value sets it to 0.
            int.TryParse(row["ShippingIntegrationNo"].ToString(), out ApiProviderNo);
        }
       
        var dataset = new DataSet("dataset");
        // The connection is never opened here. Each OleDbDataAdapter.Fill opens it for its command
        // and closes it again, and Fill is how the UPDATE and INSERT statements below are
        // executed.
        var Connection = new OleDbConnection(db.GetConnectionString());

        try
        {
            // Both helpers return a config position, or 0 when the code is not found. The four
            // branches below choose which columns to write from whether each result is 0.
            byte ShipByNo = FindShipByNo(ShippingMethod);
            int ShippingServiceNo = FindShippingServiceNo(ShippingService);
            // The empty command is only used as-is by the second branch, which sets its
            // CommandText. The other branches replace it.
            var ShippingInfoCmd = new OleDbCommand("", Connection);

            // User has changed shipby from manual
            if (ShippingServiceNo == 0 && ShipByNo != 0)
            {
                // A carrier was matched and no service was: for example, carrier at Methods
                // position 3 gives ShipBy 3, and ShippingServiceNo is reset to 0.
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [ShipBy] = @DbShipBy, [ShippingServiceNo] = 0, [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
                ShippingInfoCmd.Parameters.Add("@DbShipBy", OleDbType.UnsignedTinyInt).Value = ShipByNo;
            }
            // User has changed to a 3rd party provider
            else if (ShippingServiceNo != 0 && ShipByNo == 0)
            {
                // Only the service matched, so ShipBy is left as stored.
                ShippingInfoCmd.CommandText = "UPDATE ShippedItems SET [ShippingServiceNo] = @DbShipServiceNo, [Tracking] = @DbTracking, " +
                    "[Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo";
                ShippingInfoCmd.Parameters.Add("@DbShipServiceNo", OleDbType.Integer).Value = ShippingServiceNo;
            }
            // 3rd Party Integration in a 3rd Party Container
            else if (ShippingServiceNo != 0 && ShipByNo != 0)
            {
                // Both matched, so both numbers are written.
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [ShippingServiceNo] = @DbShipServiceNo, [ShipBy] = @DbShipBy, [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
                ShippingInfoCmd.Parameters.Add("@DbShipServiceNo", OleDbType.Integer).Value = ShippingServiceNo;
                ShippingInfoCmd.Parameters.Add("@DbShipBy", OleDbType.UnsignedTinyInt).Value = ShipByNo;
            }
            // Manual Shipping Method
            else
            {
                // Neither matched, so only tracking and ship date are written.
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
            }

            // Update Tracking Information
            ShippingInfoCmd.Parameters.Add("@DbTracking", OleDbType.VarChar).Value = TrackingNo;
            // OleDb binds parameters by position, not by name. The branch-specific parameters are
            // added first and these shared ones last, which matches the order of the placeholders
            // in every branch's SQL text. Reordering these adds would shift values into the wrong
            // columns.
            ShippingInfoCmd.Parameters.Add("@DbShipped", OleDbType.Date).Value = ShipDate;
            ShippingInfoCmd.Parameters.Add("@DbShipmentNo", OleDbType.Integer).Value = ShipmentNo;
            // After all the cases have been accounted for update
            var OrderDataAdapter = new OleDbDataAdapter(ShippingInfoCmd);
            // This update is committed on its own, with no transaction, so it stays written even
            // if a later step throws and the method returns false.
            OrderDataAdapter.Fill(dataset, "dataset");
         
            // Update the Shipping Charge on user end 
            decimal ShippingChargeAmount = new decimal(0);
            int Integration = 0;
            // Determine the Integration Number from database, if it is a 3rd Party (can't always get it)
            DataTable ShippedItemsData = db.GetDataTable("SELECT * FROM ShippedItems WHERE ShipmentNo = " +
                ShipmentNo + " AND ShipID = " + ShipmentNo, "dataset");
            // ShippingCost and ShippingIntegrationNo are read back after the tracking update.
            // Integration picks the config entry used for the markup below.
            foreach (DataRow row in ShippedItemsData.Rows)
            {
                decimal.TryParse(row["ShippingCost"].ToString(), out ShippingChargeAmount);
                int.TryParse(row["ShippingIntegrationNo"].ToString(), out Integration);
            }
            // The charge is applied when the flag did not parse as true, or when the stored cost
            // is 0, even if the flag is set.
            if ((ShipChargeAdded == false || ShippingChargeAmount == 0))
            {
                // MarkUp is read from the integration's Methods entry for ShipByNo, which is entry
                // "0" when no carrier matched. A missing entry throws and returns false, after the
                // tracking update has already been saved.
                decimal Markup = (decimal)ConfigJson["Integrations"][Integration.ToString()]["Methods"]
                [ShipByNo.ToString()]["MarkUp"];
                // Update Shipping Charge
                var UpdateShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems\r\n" +
                         "SET [ShipAmt]   = @DbShipAmt,\r\n" +
                             "[ShippingCost] = @DbShipCost,\r\n" +
                             "[ShipChargeAdded] = @DbShipChargeAdded\r\n" + 
                        "WHERE ShipmentNo = @DbShipmentNo AND ShipID = @DbShipmentNo",
                    Connection);
                // The charge is the cost plus MarkUp percent, rounded to two places with
                // Decimal.Round's default round-half-to-even. For cost 12.50 and MarkUp 20, that
                // is 12.50 + 2.50 = 15.00. The raw cost is stored separately, rounded the same
                // way.
                UpdateShippingInfoCmd.Parameters.Add("@DbShipAmt", OleDbType.Currency).Value = Decimal.Round(
                    ShippingCost + (ShippingCost * (Markup / 100)), 2);
                UpdateShippingInfoCmd.Parameters.Add("@DbShipCost", OleDbType.Currency).Value = Decimal.Round(ShippingCost, 2);
                // Setting the flag stops later notices for this shipment from charging again,
                // unless the stored ShippingCost is 0.
                UpdateShippingInfoCmd.Parameters.Add("@DbShipChargeAdded", OleDbType.Integer).Value = 1;
                UpdateShippingInfoCmd.Parameters.Add("@DbShipmentNo", OleDbType.Integer).Value = ShipmentNo;
                var UpdateShippingInfo = new OleDbDataAdapter(UpdateShippingInfoCmd);
                UpdateShippingInfo.Fill(dataset, "dataset");

                // Update Order balance
                DataTable ShippingData = db.GetDataTable("SELECT * FROM Jobs WHERE JobID = " + JobID, "dataset");
                // Get totals from job data
                decimal OldBalance = new decimal(0);
                decimal Shipping = new decimal(0);
                decimal Tax = new decimal(0);
                decimal TaxedAmount = new decimal(0);
                decimal Taxable = new decimal(0);
                int TaxNo = 0;
                int TaxShipping = 0;

                // Each job row's current totals are read, and the new charge is added to them.
                // Unparsable values become 0 before the addition.
                foreach (DataRow row in ShippingData.Rows)
                {
                    decimal.TryParse(row["Shipping"].ToString(), out Shipping);
                    decimal.TryParse(row["Balance"].ToString(), out OldBalance);
                    decimal.TryParse(row["Tax"].ToString(), out Tax);
                    decimal.TryParse(row["Taxable"].ToString(), out Taxable);
                    int.TryParse(row["TaxNo"].ToString(), out TaxNo);

                    // Get the Sales Tax Percentage
                    if (TaxNo != 0)
                    {
                        DataTable TaxInformation = db.GetDataTable("SELECT * FROM [Taxes] WHERE [No] = " + TaxNo, "dataset");
                        decimal TaxPercentage = new decimal(0);
                        // Rows[0] throws when TaxNo points to no Taxes row, which ends the update
                        // with false after the charge has already been written.
                        decimal.TryParse(TaxInformation.Rows[0]["TaxPercent"].ToString(), out TaxPercentage);
                        int.TryParse(TaxInformation.Rows[0]["TaxShipping"].ToString(), out TaxShipping);
                        
                        // If Taxing Shipping
                        if (TaxShipping == 1)
                        {
                            // The stored TaxPercent is divided by 10000 and then by 100. For
                            // example, 60000 becomes 0.06, and a 15.00 marked-up charge gives a
                            // tax of 0.90. When TaxShipping is not 1, or TaxNo is 0, the tax added
                            // stays 0.
                            TaxPercentage = TaxPercentage / 10000 / 100;
                            TaxedAmount = Decimal.Round(
                                (ShippingCost + (ShippingCost * (Markup / 100))) * TaxPercentage, 2);
                        }
                        else
                        {
                            TaxedAmount = new decimal(0);
                        }
                    }

                    // Continuing the example, a balance of 100.00 becomes 100.00 + 12.50 + 0.90 +
                    // 2.50 = 115.90.
                    OldBalance += ShippingCost + TaxedAmount + (ShippingCost * (Markup / 100));
                    
                    // Shipping and Taxable both grow by the marked-up charge, 15.00 in the
                    // example, whether or not shipping is taxed. Tax grows by the computed tax.
                    Shipping += ShippingCost + (ShippingCost * (Markup / 100));
                    Taxable += ShippingCost + (ShippingCost * (Markup / 100));
                    Tax += TaxedAmount;
                }

                // The placeholder order (Shipping, Balance, Tax, Taxable, JobID) matches the order
                // the parameters are added below.
                var UpdateOrderCmd = new OleDbCommand(
                    "UPDATE Jobs\r\n" +
                         "SET [Shipping] = @DbShipping,\r\n" +
                             "[Balance] = @DbBalance,\r\n" +
                             "[Tax] = @DbTax,\r\n" +
                             "[Taxable] = @DbTaxable\r\n" + 
                        "WHERE JobID = @DbJobID",
                    Connection);
                UpdateOrderCmd.Parameters.Add("@DbShipping", OleDbType.Currency).Value = Decimal.Round(Shipping, 2);
                UpdateOrderCmd.Parameters.Add("@DbBalance", OleDbType.Currency).Value = Decimal.Round(OldBalance, 2);
                UpdateOrderCmd.Parameters.Add("@DbTax", OleDbType.Currency).Value = Decimal.Round(Tax, 2);
                UpdateOrderCmd.Parameters.Add("@DbTaxable", OleDbType.Currency).Value = Decimal.Round(Taxable, 2);
                UpdateOrderCmd.Parameters.Add("@DbJobID", OleDbType.Integer).Value = JobID;
                var UpdateOrderData = new OleDbDataAdapter(UpdateOrderCmd);
                UpdateOrderData.Fill(dataset, "dataset");

                // Get JobType from database
                DataTable OrderJobType = db.GetDataTable("SELECT * FROM Jobs WHERE JobID = " + JobID, "dataset");
                int JobTypeNo = 0;
                int JobNo = 0;
                // JobType and JobNo stay 0 when the job row is not found, and then no audit row is
                // written.
                if (OrderJobType.Rows.Count > 0)
                {
                    int.TryParse(OrderJobType.Rows[0]["JobType"].ToString(), out JobTypeNo);
                }
                if (OrderJobType.Rows.Count > 0)
                {
                    int.TryParse(OrderJobType.Rows[0]["JobNo"].ToString(), out JobNo);
                }
                // An audit row is only added for jobs whose JobType equals Constants.HISTORY.
                if (JobTypeNo == Constants.HISTORY)
                {
                    // Formatting and re-parsing the current time keeps only the date part for
                    // TransDate.
                    string Today = DateTime.Now.ToString("MM/d/yyyy");
                    var AuditCmd = new OleDbCommand(
                        "INSERT INTO AuditTrail\r\n" +
                             "(TransDate, JobNo, Shipping, Tax, Balance, JobType, PropID)\r\n" +
                             "VALUES (@TransDate, @JobNo, @Shipping, @Tax, @Balance, @JobType, @PropID)",
                            Connection);
                    AuditCmd.Parameters.Add("@TransDate", OleDbType.DBDate).Value = DateTime.Parse(Today);
                    AuditCmd.Parameters.Add("@JobNo", OleDbType.Integer).Value = JobNo;
                    // The audit row records the amounts this notice added, not the job's new
                    // totals: 15.00 shipping, 0.90 tax and a balance of 15.90 in the example.
                    AuditCmd.Parameters.Add("@Shipping", OleDbType.Currency).Value = Decimal.Round(
                        ShippingCost + (ShippingCost * (Markup / 100)), 2);
                    AuditCmd.Parameters.Add("@Tax", OleDbType.Currency).Value = Decimal.Round(TaxedAmount, 2);
                    AuditCmd.Parameters.Add("@Balance", OleDbType.Currency).Value = Decimal.Round(
                        (ShippingCost + TaxedAmount + (ShippingCost * (Markup / 100))), 2);
                    AuditCmd.Parameters.Add("@JobType", OleDbType.Integer).Value = JobTypeNo;
                    AuditCmd.Parameters.Add("@PropID", OleDbType.Integer).Value = 0;
                    var AuditDataAdapter = new OleDbDataAdapter(AuditCmd);
                    AuditDataAdapter.Fill(dataset, "dataset");
                }
            }
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---\n EXCEPTION(ShipStationNotify): " + ex.Message, "_ShippingErrorLog");

            // Every failure inside the try is reported the same way, as false. Only the log tells
            // which step failed.
            return false;
        }

        // The incoming notice is logged only on success. Failed notices leave only the exception
        // message in the error log.
        Files.WriteErrorLog("\n---ShipNoticeRequest---\n" + XmlRequestBody.ToString(), "_ShipStationXmlLog");        

        return true;
    }

    /// <summary>
    /// Builds "Shipments" XML for every shipment the filter selects, with no vendor check, and adds
    /// carrier and service codes, sales rep, CSR and ship-to email. On failure it returns the
    /// exception message, like GetShipStationOrders.
    /// </summary>
    public string GetOrders(string StartDate, string EndDate, int JobNo = 0, int ShipmentNo = 0, string ApiProvider = "")
    {
        var Connection = new OleDbConnection(db.GetConnectionString());

        try
        {
            // Find Api Provider, returns 0 if it's a base provider, otherwise returns config ApiProvider number
            ApiProviderNo = FindIntegrationNo(ApiProvider);
            
            var OrderSql = "";
            // Create sql filter Clause
            if (ShipmentNo != 0)
            {
                // A nonzero ShipmentNo wins over JobNo, and JobNo wins over the date range. For
                // example, JobNo 5 with ShipmentNo 0 selects all of job 5's shipments, ignoring
                // the dates and the provider.
                OrderSql += " WHERE ShippedItems.ShipmentNo = " + ShipmentNo;
            }
            else if (JobNo != 0)
            {
                OrderSql += " WHERE Jobs.JobNo = " + JobNo;
            }
            else
            {
                // Only the date-range path filters by integration, and it uses the number just
                // found, so an unknown provider name restricts the range to integration 0.
                OrderSql +=
                    " WHERE ShippedItems.[LastModified] BETWEEN #" + (StartDate ?? "").Replace("#", "") + "# AND #"
                        + (EndDate ?? "").Replace("#", "") + "# AND ShippedItems.[ShippingIntegrationNo] = " + ApiProviderNo;
            }

            // Employees is joined on the job's CsrNo and Employees_1 on its SRepNo. Their Name and
            // Email columns are selected without aliases, and the row reads below look them up as
            // "Employees.Name" and "Employees_1.Name". A different column naming from the provider
            // throws there and ends the call in the catch.
            var SQL = 
                "SELECT Employees.Name, Employees.Email, Employees_1.Name, Employees_1.Email, ShippedItems.ShipID, " +
                    "ShippedItems.ShipmentNo, Jobs.JobNo, Jobs.DateIn, \"Ready to Ship\" AS [Job Status], Jobs.PO, " +
                    "[ShippedItems].[LastModified] AS LastModified, \"MethodAPI: ServiceAPI\" AS ShippingMethod, Jobs.Subtotal " +
                        "AS OrderTotal, Jobs.Tax AS TaxAmount, ShippedItems.ShipAmt AS ShippingAmount, \"false\" AS Gift, " +
                        "Customers.CusNo AS CustomerCode, Customers.Name AS Company, [Contacts].[First] & \" \" & [Contacts].[Last] " +
                        "AS BillToName, Customers.Name AS BillToCompany, Contacts.Phone AS BillToPhone, Contacts.Email " +
                        "AS BillToEmail, ([Shipto].[Attention]) AS ShipToName, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Name],[Shipto].[Company]) AS ShipToCompany, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Address],[Shipto].[Address]) AS ShipToAddress1, ShipTo.ShipToEmail as ShipToEmail, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Address2],[Shipto].[Address2]) AS ShipToAddress2, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[City],[Shipto].[City]) AS ShipToCity, " +
                        "IIf([ShippedItems].[ShiptoNo]=0,[Customers].[State],[Shipto].[State]) AS ShipToState, " +
                        " IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Zip],[Shipto].[Zip]) AS ShipToZip, " +
                        "ShipTo.Phone AS ShipToPhone, ShippedItems.ItemID AS ItemSKU, ShippedItems.ItemDes AS ItemName, " +
                        "ShippedItems.Weight AS ItemWeight, \"Ounces\" AS ItemWeightUnits, " +
                        "ShippedItems.QtyShipped, [Items].[Price]/[Items].[chargeqty] AS ItemUnitPrice, " +
                        "ShippedItems.[ShipBy], ShippedItems.ShippingServiceNo, ShippedItems.ShippingIntegrationNo, " +
                        "ShippingIntegration.[Name] AS IntegrationName, " +
                        " IIf(IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country]) Is Null Or IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country])='',IIf(IsNumeric(Left([ShipToZip],1)),'us','ca'),IIf([ShippedItems].[ShiptoNo]=0,[Customers].[Country],[Shipto].[Country])) AS ShipToCountry " +
                "FROM ((((((Customers INNER JOIN Jobs ON Customers.CusNo = Jobs.CusNo) " +
                    "LEFT JOIN Contacts ON Jobs.BuyerNo = Contacts.ContactNo) LEFT JOIN Employees ON Jobs.CsrNo = Employees.EmpNo) " +
                    "LEFT JOIN Employees AS Employees_1 ON Jobs.SRepNo = Employees_1.EmpNo) INNER JOIN ((ShipTo RIGHT JOIN ShippedItems ON ShipTo.ShiptoNo = ShippedItems.ShiptoNo) " +
                "INNER JOIN Items ON ShippedItems.ItemID = Items.ItemID) ON Jobs.JobID = Items.JobID)  LEFT JOIN Contacts AS Contacts_1 ON Customers.PayerNo = Contacts_1.ContactNo) " +
                "INNER JOIN ShippingIntegration ON ShippedItems.ShippingIntegrationNo = ShippingIntegration.No ";
            // The ORDER BY is what keeps each shipment's rows together for the grouping loop
            // below.
            SQL += OrderSql + " ORDER BY ShippedItems.ShipmentNo";

            var data = db.GetDataTable(SQL, "dataset");
            int oldShipmentNo = 0;

            // Create the XML
            XElement OrdersXml = new XElement("Shipments");
            XElement ItemsXml;
            XElement OrderXml = new XElement("Shipment");

            // Loop through the DataSet
            foreach (DataRow row in data.Rows)
            {
                ItemsXml = new XElement("Items");

                // Same grouping as GetShipStationOrders, with oldShipmentNo starting at 0. Rows
                // with ShipmentNo 0 are never emitted, and a DBNull ShipmentNo throws.
                int RowShipmentNo = (int)row["ShipmentNo"];

                // Every shipment gets an order here whatever its vendor, and a missing config
                // entry for its integration, method or service aborts the export.
                if (RowShipmentNo != oldShipmentNo)
                {
                    // Grab carrier and service codes for 3rd party shipping providers
                    string ShippingMethodCode = (string)ConfigJson["Integrations"]
                        [row["ShippingIntegrationNo"].ToString()]["Methods"]
                            [row["ShipBy"].ToString()]["ApiCode"];

                    string ShippingServiceCode = ConfigJson["Integrations"]
                        [row["ShippingIntegrationNo"].ToString()]["Services"]
                        [row["ShippingServiceNo"].ToString()]["ApiCode"].ToString();

                    // Unlike the other export, values are not truncated and the country is passed
                    // through as the SQL returns it. OrderDate keeps the time of day in 24-hour
                    // form, and carrier and service codes go in separate elements.
                    OrderXml = new XElement("Shipment", new XElement("ShipNo", new XCData(row["ShipmentNo"].ToString())),
                    new XElement("OrderNumber", new XCData(row["JobNo"].ToString())),
                    new XElement("OrderDate", new XCData(DateTime.Parse(row["DateIn"].ToString()).ToString("MM/dd/yyyy HH:mm:ss"))),
                    new XElement("OrderStatus", new XCData(row["Job Status"].ToString())),
                    new XElement("LastModified", new XCData(row["LastModified"].ToString())),
                    new XElement("PO", new XCData(row["PO"].ToString())),
                        new XElement("ShippingCarrier", new XCData(ShippingMethodCode)),
                        new XElement("ShippingService", new XCData(ShippingServiceCode)),
                        new XElement("SalesRep",
                            new XElement("Name", new XCData(row["Employees_1.Name"].ToString())),
                            new XElement("Email", new XCData(row["Employees_1.Email"].ToString()))),
                        new XElement("CSR",
                            new XElement("Name", new XCData(row["Employees.Name"].ToString())),
                            new XElement("Email", new XCData(row["Employees.Email"].ToString()))),
                        new XElement("Customer",
                            new XElement("CustomerCode", new XCData(row["CustomerCode"].ToString())),
                            new XElement("BillTo",
                                new XElement("Name", new XCData(row["BillToName"].ToString())),
                                new XElement("Company", new XCData(row["BillToCompany"].ToString())),
                                new XElement("Phone", new XCData(row["BillToPhone"].ToString())),
                                new XElement("Email", new XCData(row["BillToEmail"].ToString()))),
                            new XElement("ShipTo",
                                new XElement("Name", new XCData(row["ShipToName"].ToString())),
                                new XElement("Email", new XCData(row["ShipToEmail"].ToString())),
                                new XElement("Company", new XCData(row["ShipToCompany"].ToString())),
                                new XElement("Address1", new XCData(row["ShipToAddress1"].ToString())),
                                new XElement("Address2", new XCData(row["ShipToAddress2"].ToString())),
                                new XElement("City", new XCData(row["ShipToCity"].ToString())),
                                new XElement("State", new XCData(row["ShipToState"].ToString())),
                                new XElement("PostalCode", new XCData(row["ShipToZip"].ToString())),
                                new XElement("Country", new XCData(row["ShipToCountry"].ToString())),
                                new XElement("Phone", new XCData(row["ShipToPhone"].ToString())))));
                }

                // Collects one Item per result row of this shipment by rescanning the whole table,
                // just like the other export, with fewer item fields.
                foreach (DataRow row2 in data.Rows)
                {
                    if ((int)row2["ShipmentNo"] == RowShipmentNo && RowShipmentNo != oldShipmentNo)
                    {
                        XElement ItemXml = new XElement("Item",
                            new XElement("ItemID", new XCData(row2["ItemSKU"].ToString())),
                            new XElement("Name", new XCData(row2["ItemName"].ToString())),
                            new XElement("Weight", new XCData(row2["ItemWeight"].ToString())),
                            new XElement("WeightUnits", "Ounces"),
                            new XElement("Quantity", new XCData(row2["QtyShipped"].ToString())));
                        ItemsXml.Add(ItemXml);
                    }
                }

                // Attaching the order and recording its number here is what makes the remaining
                // rows of this shipment skip all three blocks.
                if (RowShipmentNo != oldShipmentNo)
                {
                    OrderXml.Add(ItemsXml);
                    OrdersXml.Add(OrderXml);
                    oldShipmentNo = RowShipmentNo;
                }
            }

            // The successful export is written to "_ShippingXmlLog", a different log from the
            // other export.
            Files.WriteErrorLog("\n---ShipOrderRequest---\n" + OrdersXml.ToString(), "_ShippingXmlLog");

            return OrdersXml.ToString();
        }
        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---\nEXCEPTION(OrderRequest): " + ex.Message, "_ShippingErrorLog");
            return ex.Message;
        }
    }

    /// <summary>
    /// Applies a ship notice keyed by ShipNo, with the same four-way column update and the same
    /// charge, tax, balance and audit steps as ShipStationUpdateOrder. ApiProvider is not read. The
    /// integration number comes from the shipment's own row instead.
    /// </summary>
    public bool UpdateOrder(XDocument XmlRequestBody, string ApiProvider)
    {
        int ShipmentNo = 0;
        // A missing ShipNo, TrackingNumber, Carrier, Service, ShipDate or ShippingCost element, or
        // an unparsable ShipDate, throws before the try, so the caller gets an exception instead
        // of false.
        int.TryParse(XmlRequestBody.XPathSelectElement("ShipNotice/ShipNo").Value, out ShipmentNo);
        string JobID = FindJobID(XmlRequestBody.XPathSelectElement("ShipNotice/ShipNo").Value);
        string TrackingNo = XmlRequestBody.XPathSelectElement("ShipNotice/TrackingNumber").Value;
        string ShippingMethod = XmlRequestBody.XPathSelectElement("ShipNotice/Carrier").Value;
        string ShippingService = XmlRequestBody.XPathSelectElement("ShipNotice/Service").Value;
        DateTime ShipDate = DateTime.Parse(XmlRequestBody.XPathSelectElement("ShipNotice/ShipDate").Value);
        decimal ShippingCost = 0;
        decimal.TryParse(XmlRequestBody.XPathSelectElement("ShipNotice/ShippingCost").Value, out ShippingCost);

        // Getting Shipping Column No to check if A shipping charge has been added
        DataTable ShippingDataTable = db.GetDataTable("SELECT * FROM ShippedItems WHERE ShipmentNo = " +
            ShipmentNo + " AND ShipID = " + ShipmentNo, "dataset");
        bool ShipChargeAdded = false;
        // Only the text "True" or "False" parses. Anything else leaves the flag false, and the
        // last matching row decides.
        foreach (DataRow row in ShippingDataTable.Rows)
        {
            bool.TryParse(row["ShipChargeAdded"].ToString(), out ShipChargeAdded);
        }
       
        var dataset = new DataSet("dataset");
        var Connection = new OleDbConnection(db.GetConnectionString());

        try
        {
            decimal Cost = new decimal(0);
            int IntegrationNo = 0;
            // Determine the Integration Number from database
            DataTable ShippedItemsData = db.GetDataTable("SELECT * FROM ShippedItems WHERE ShipmentNo = " +
                ShipmentNo + " AND ShipID = " + ShipmentNo, "dataset");
            // Here the stored cost and integration are read before the tracking update. An empty
            // result leaves IntegrationNo at 0 and ApiProviderNo unchanged.
            foreach (DataRow row in ShippedItemsData.Rows)
            {
                decimal.TryParse(row["ShippingCost"].ToString(), out Cost);
                int.TryParse(row["ShippingIntegrationNo"].ToString(), out IntegrationNo);
                // ApiProviderNo must hold the shipment's integration before the two Find calls
                // just below, which search that integration's config entries.
                ApiProviderNo = IntegrationNo;
            }

            // 0 means no match in either helper. The branches below follow the same rules as in
            // ShipStationUpdateOrder.
            byte ShipByNo = FindShipByNo(ShippingMethod);
            int ShippingServiceNo = FindShippingServiceNo(ShippingService);
            var ShippingInfoCmd = new OleDbCommand("", Connection);

            // User has changed shipby from manual
            if (ShippingServiceNo == 0 && ShipByNo != 0)
            {
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [ShipBy] = @DbShipBy, [ShippingServiceNo] = 0, [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
                ShippingInfoCmd.Parameters.Add("@DbShipBy", OleDbType.UnsignedTinyInt).Value = ShipByNo;
            }
            // User has changed to a 3rd party provider
            else if (ShippingServiceNo != 0 && ShipByNo == 0)
            {
                ShippingInfoCmd.CommandText = "UPDATE ShippedItems SET [ShippingServiceNo] = @DbShipServiceNo, [Tracking] = @DbTracking, " +
                    "[Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo";
                ShippingInfoCmd.Parameters.Add("@DbShipServiceNo", OleDbType.Integer).Value = ShippingServiceNo;
            }
            // 3rd Party Integration in a 3rd Party Container
            else if (ShippingServiceNo != 0 && ShipByNo != 0)
            {
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [ShippingServiceNo] = @DbShipServiceNo, [ShipBy] = @DbShipBy, [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
                ShippingInfoCmd.Parameters.Add("@DbShipServiceNo", OleDbType.Integer).Value = ShippingServiceNo;
                ShippingInfoCmd.Parameters.Add("@DbShipBy", OleDbType.UnsignedTinyInt).Value = ShipByNo;
            }
            // Manual Shipping Method
            else
            {
                ShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems SET [Tracking] = @DbTracking, [Shipped] = @DbShipped WHERE ShipmentNo = @DbShipmentNo", Connection);
            }

            // Update Tracking Information
            ShippingInfoCmd.Parameters.Add("@DbTracking", OleDbType.VarChar).Value = TrackingNo;
            ShippingInfoCmd.Parameters.Add("@DbShipped", OleDbType.Date).Value = ShipDate;
            ShippingInfoCmd.Parameters.Add("@DbShipmentNo", OleDbType.Integer).Value = ShipmentNo;
            // After all the cases have been accounted for update
            var OrderDataAdapter = new OleDbDataAdapter(ShippingInfoCmd);
            OrderDataAdapter.Fill(dataset, "dataset");

            // Update the Shipping Charge on user end
            if ((ShipChargeAdded == false || Cost == 0))
            {
                // The charge block runs when the flag did not parse as true or the stored cost was
                // 0. MarkUp is read from the integration's Methods entry for ShipByNo, and a
                // missing entry throws and returns false after the tracking update has been saved.
                decimal Markup = (decimal)ConfigJson["Integrations"][IntegrationNo.ToString()]["Methods"]
                [ShipByNo.ToString()]["MarkUp"];
                // Update Shipping Charge
                var UpdateShippingInfoCmd = new OleDbCommand(
                    "UPDATE ShippedItems\r\n" +
                         "SET [ShipAmt]   = @DbShipAmt,\r\n" +
                             "[ShippingCost] = @DbShipCost,\r\n" +
                             "[ShipChargeAdded] = @DbShipChargeAdded\r\n" + 
                        "WHERE ShipmentNo = @DbShipmentNo AND ShipID = @DbShipmentNo",
                    Connection);
                // Here ShipAmt and ShippingCost are bound unrounded. For cost 12.50 and MarkUp 20,
                // ShipAmt is 15.00.
                UpdateShippingInfoCmd.Parameters.Add("@DbShipAmt", OleDbType.Currency).Value = (ShippingCost +
                    (ShippingCost * (Markup / 100))); 
                UpdateShippingInfoCmd.Parameters.Add("@DbShipCost", OleDbType.Currency).Value = ShippingCost;
                UpdateShippingInfoCmd.Parameters.Add("@DbShipChargeAdded", OleDbType.Integer).Value = 1;
                UpdateShippingInfoCmd.Parameters.Add("@DbShipmentNo", OleDbType.Integer).Value = ShipmentNo;
                var UpdateShippingInfo = new OleDbDataAdapter(UpdateShippingInfoCmd);
                UpdateShippingInfo.Fill(dataset, "dataset");

                // Update Order balance
                DataTable ShippingData = db.GetDataTable("SELECT * FROM Jobs WHERE JobID = " + JobID, "dataset");
                // Get totals from job data
                decimal OldBalance = new decimal(0);
                decimal Shipping = new decimal(0);
                decimal Tax = new decimal(0);
                decimal TaxedAmount = new decimal(0);
                int TaxNo = 0;
                int TaxShipping = 0;

                // Same accumulation as ShipStationUpdateOrder, but Taxable is neither read nor
                // written, and the Shipping increment is rounded to two places before it is added.
                foreach (DataRow row in ShippingData.Rows)
                {
                    decimal.TryParse(row["Shipping"].ToString(), out Shipping);
                    decimal.TryParse(row["Balance"].ToString(), out OldBalance);
                    decimal.TryParse(row["Tax"].ToString(), out Tax);
                    int.TryParse(row["TaxNo"].ToString(), out TaxNo);

                    // Get the Sales Tax Percentage
                    if (TaxNo != 0)
                    {
                        DataTable TaxInformation = db.GetDataTable("SELECT * FROM [Taxes] WHERE [No] = " + TaxNo, "dataset");
                        decimal TaxPercentage = new decimal(0);
                        decimal.TryParse(TaxInformation.Rows[0]["TaxPercent"].ToString(), out TaxPercentage);
                        int.TryParse(TaxInformation.Rows[0]["TaxShipping"].ToString(), out TaxShipping);
                        
                        // If Taxing Shipping
                        if (TaxShipping == 1)
                        {
                            TaxPercentage = TaxPercentage / 10000 / 100;
                            TaxedAmount = Decimal.Round(
                                (ShippingCost + (ShippingCost * (Markup / 100))) * TaxPercentage, 2);
                        }
                        else
                        {
                            TaxedAmount = new decimal(0);
                        }
                    }

                    // With balance 100.00, cost 12.50, markup 2.50 and tax 0.90, the new balance
                    // is 115.90. TaxedAmount stays 0 when TaxNo is 0.
                    OldBalance += ShippingCost + TaxedAmount + (ShippingCost * (Markup / 100));
                    Shipping += Decimal.Round(ShippingCost + (ShippingCost * (Markup / 100)), 2);
                    Tax += TaxedAmount;
                }

                // Only Shipping, Balance and Tax are written, and the placeholder order matches
                // the order the parameters are added.
                var UpdateOrderCmd = new OleDbCommand(
                    "UPDATE Jobs\r\n" +
                         "SET [Shipping] = @DbShipping,\r\n" +
                             "[Balance] = @DbBalance,\r\n" +
                             "[Tax] = @DbTax\r\n" + 
                        "WHERE JobID = @DbJobID",
                    Connection);
                UpdateOrderCmd.Parameters.Add("@DbShipping", OleDbType.Currency).Value = Decimal.Round(Shipping, 2);
                UpdateOrderCmd.Parameters.Add("@DbBalance", OleDbType.Currency).Value = Decimal.Round(OldBalance, 2);
                UpdateOrderCmd.Parameters.Add("@DbTax", OleDbType.Currency).Value = Decimal.Round(Tax, 2);
                UpdateOrderCmd.Parameters.Add("@DbJobID", OleDbType.Integer).Value = JobID;
                var UpdateOrderData = new OleDbDataAdapter(UpdateOrderCmd);
                UpdateOrderData.Fill(dataset, "dataset");

                // Get JobType from database
                DataTable OrderJobType = db.GetDataTable("SELECT * FROM Jobs WHERE JobID = " + JobID, "dataset");
                int JobTypeNo = 0;
                int JobNo = 0;
                if (OrderJobType.Rows.Count > 0)
                {
                    int.TryParse(OrderJobType.Rows[0]["JobType"].ToString(), out JobTypeNo);
                }
                if (OrderJobType.Rows.Count > 0)
                {
                    int.TryParse(OrderJobType.Rows[0]["JobNo"].ToString(), out JobNo);
                }
                // Adds an audit row only for jobs whose JobType equals Constants.HISTORY,
                // recording the amounts this notice added, dated today with no time part.
                if (JobTypeNo == Constants.HISTORY)
                {
                    string Today = DateTime.Now.ToString("MM/d/yyyy");
                    var AuditCmd = new OleDbCommand(
                        "INSERT INTO AuditTrail\r\n" +
                             "(TransDate, JobNo, Shipping, Tax, Balance, JobType, PropID)\r\n" +
                             "VALUES (@TransDate, @JobNo, @Shipping, @Tax, @Balance, @JobType, @PropID)",
                            Connection);
                    AuditCmd.Parameters.Add("@TransDate", OleDbType.DBDate).Value = DateTime.Parse(Today);
                    AuditCmd.Parameters.Add("@JobNo", OleDbType.Integer).Value = JobNo;
                    AuditCmd.Parameters.Add("@Shipping", OleDbType.Currency).Value = Decimal.Round(
                        ShippingCost + (ShippingCost * (Markup / 100)), 2);
                    AuditCmd.Parameters.Add("@Tax", OleDbType.Currency).Value = Decimal.Round(TaxedAmount, 2);
                    AuditCmd.Parameters.Add("@Balance", OleDbType.Currency).Value = Decimal.Round(
                        (ShippingCost + TaxedAmount + (ShippingCost * (Markup / 100))), 2);
                    AuditCmd.Parameters.Add("@JobType", OleDbType.Integer).Value = JobTypeNo;
                    AuditCmd.Parameters.Add("@PropID", OleDbType.Integer).Value = 0;
                    var AuditDataAdapter = new OleDbDataAdapter(AuditCmd);
                    AuditDataAdapter.Fill(dataset, "dataset");
                }
            }
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---\n EXCEPTION(ShipStationNotify): " + ex.Message, "_ShippingErrorLog");

            // Any failure inside the try returns false, and only the error log shows which step
            // failed.
            return false;
        }

        Files.WriteErrorLog("\n---ShipNoticeRequest---\n" + XmlRequestBody.ToString(), "_ShipStationXmlLog");

        return true;
    }

    /// <summary>
    /// Returns true only when at least one ShippingIntegration row has this name and every such
    /// row's Username and Password equal the arguments exactly, in ordinal and case-sensitive
    /// comparison. A lookup failure is logged and returns false.
    /// </summary>
    public bool AuthorizeShipCredentials(string Username, string Password, string ApiProvider)
    {
        try
        {
            // Single quotes in the provider name are doubled so it stays one string literal. A
            // null name is treated as empty.
            DataTable ShippingSettingsTable = db.GetDataTable("SELECT * FROM ShippingIntegration WHERE [NAME] = '" + (ApiProvider ?? "").Replace("'", "''") + "'", "dataset");
            if (ShippingSettingsTable.Rows.Count == 0)
            {
                Files.WriteErrorLog("EXCEPTION(Authorization): Integration not Found", "_ShippingErrorLog");
                return false;
            }
            foreach (DataRow row in ShippingSettingsTable.Rows)
            {
                // A DBNull column compares as "", so it only matches an empty argument, never a
                // null one.
                if ((Username != row["Username"].ToString()) || (Password != row["Password"].ToString()))
                {
                    return false;
                }
            }
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("EXCEPTION(Authorization): " + ex.Message, "_ShippingErrorLog");
            return false;
        }

        return true;
    }

    /*******************************************/
    /*                  Helpers                */
    /*******************************************/


    /// <summary>
    /// attempts to find the shipping method in the config file, returns 0 when not found
    /// </summary>
    public byte FindShipByNo(string CarrierCode)
    {
        // Returned unchanged when the Methods path is missing, when ConfigJson is null, when
        // nothing matches, or when a lookup throws.
        byte ShipByNo = 0;

        try
        {
            string ApiCode;
            int i = 0;
            // The foreach only counts entries. Each entry is then fetched by the key i, "0", "1"
            // and so on, so Methods keys must be consecutive from "0". A gap makes a fetch return
            // null and throw, which is logged and gives 0.
            foreach (JToken token in ConfigJson.SelectToken("Integrations." + ApiProviderNo + ".Methods"))
            {
                // The comparison is ordinal and case-sensitive. With entries "0" (ApiCode "a") and
                // "1" (ApiCode "b"), a carrier code of "b" returns 1.
                ApiCode = (string)ConfigJson["Integrations"][ApiProviderNo.ToString()]["Methods"][i.ToString()]["ApiCode"];
                if (ApiCode == CarrierCode)
                {
                    // A match at a position above 255 does not fit in a byte, so TryParse leaves
                    // 0.
                    byte.TryParse(i.ToString(), out ShipByNo);
                    return ShipByNo;
                }
                i += 1;
            }
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---FindShipByNo---\n " + ex.Message, "_ShippingErrorLog");
        }

        return ShipByNo;
    }

    public int FindShippingServiceNo(string ServiceCode)
    {
        // Same search as FindShipByNo, but over the integration's Services, returning an int with
        // no 255 limit. A missing path, null config or failed lookup is logged and gives 0.
        int ShippingServiceNo = 0;

        try
        {
            string ApiCode;
            int i = 0;
            // Again the count of entries drives the loop, while entries are fetched by the
            // consecutive string keys "0", "1" and so on.
            foreach (JToken token in ConfigJson.SelectToken("Integrations." + ApiProviderNo + ".Services"))
            {
                ApiCode = ConfigJson["Integrations"][ApiProviderNo.ToString()]["Services"]
                    [i.ToString()]["ApiCode"].ToString();
                if (ApiCode == ServiceCode)
                {
                    return i;
                }
                i += 1;
            }
        }

        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---FindShippingServiceNo---\n " + ex.Message, "_ShippingErrorLog");
        }

        return ShippingServiceNo;
    }

    public int FindIntegrationNo(string IntegrationName)
    {
        // Stays 0 when no row has this name or the query fails.
        int IntegrationNo = 0;
        string baseSQl = "SELECT * FROM ShippingIntegration WHERE [Name] = '" + (IntegrationName ?? "").Replace("'", "''") + "'";
        try
        {
            DataTable Integration = db.GetDataTable(baseSQl, "dataset");
            if (Integration.Rows.Count > 0)
            {
                foreach (DataRow row in Integration.Rows)
                {
                    // row[0] is the first column SELECT * returns, so the integration number must
                    // be that table's first column. When several rows share the name, the last one
                    // wins.
                    int.TryParse(row[0].ToString(), out IntegrationNo);
                }
            }
        }
        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---FindIntegrationNo---\n " + ex.Message, "_ShippingErrorLog");
        }
        return IntegrationNo;
    }
    /// <summary>
    /// Maps a shipment number to a job ID string for the update methods, returning "0" when the
    /// shipment has no items or the query fails. The text is parsed to an int first, so non-numeric
    /// input searches for shipment 0.
    /// </summary>
    public string FindJobID(string ShipmentNo)
    {
        string JobID = "0";
        int ShipmentNumber = 0;
        int.TryParse(ShipmentNo, out ShipmentNumber);
        // Only Items rows linked to ShippedItems rows of this shipment can satisfy the WHERE
        // clause.
        string baseSQl = "SELECT Items.JobID, ShippedItems.ItemID FROM ShippedItems RIGHT JOIN Items ON Items.ItemID = ShippedItems.ItemID WHERE ShippedItems.ShipmentNo = " + ShipmentNumber;
        try
        {
            DataTable ShipmentItems = db.GetDataTable(baseSQl, "dataset");
            if (ShipmentItems.Rows.Count > 0)
            {
                foreach (DataRow row in ShipmentItems.Rows)
                {
                    // All items of a shipment are expected to belong to one job. When several rows
                    // come back, the last row's JobID is returned.
                    JobID = row[0].ToString();
                }
            }
        }
        catch (Exception ex)
        {
            Files.WriteErrorLog("\n---FindIntegrationNo---\n " + ex.Message, "_ShippingErrorLog");
        }
        return JobID;
    }
}
