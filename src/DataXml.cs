/*
 * Imports a cXML purchase order or RFQ as a new job with line items, and provides general XML and
 * DataTable-to-XML helpers. AddJobFromXML reads the cXML header and request header through path
 * helpers in which "|" separates element names. It settles the customer, buyer contact and ship-to
 * through cascades of XML fields and database lookups, adding new records when nothing matches. It
 * then saves the job and, for each ItemOut, either copies matching template items into the job or
 * saves one placeholder item. The other members convert between XDocument and XmlDocument, POST a
 * document over HTTP, and write job or table data as XML text.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;

/// <summary>
/// cXML order import and XML helpers
/// </summary>
public class DataXml
{
    /// <summary>
    /// XML declaration that ToXmlList puts at the start of its output.
    /// </summary>
    public string XmlHead = @"<?xml version=""1.0"" encoding=""utf-8""?>";
    /// <summary>
    /// Returns newJobId 0, with sSavedAs and sLogInfo passed back unchanged, when the document has
    /// neither OrderRequest nor RFQ or has no ItemOut. Otherwise it returns the saved job's id, a
    /// "type-name job-number" string and a tab-separated log line. An RFQ, or an OrderRequestHeader
    /// whose type is "RFQ", is saved as job type nNewJobType + 1.
    /// </summary>
    public OrderRequestResponse AddJobFromXML(XDocument doc, int nNewJobType, string sDownloadtoPath, int nDefCSRNo, string sSavedAs, string sLogInfo)
    {
        var payloadID = GetAttrVal(doc.Element("cXML"), "payloadID");
        // The XDocument overload of GetElement only searches under a root named cXML, so a
        // document with any other root gives null here.
        var xmlHead = GetElement(doc, "Header", "cXML");
        var xmlRequest = GetElement(doc, "OrderRequest", "cXML");
        var xmlReqHead = GetElement(doc, "OrderRequestHeader", "cXML");
        OrderRequestResponse orderResponse = new OrderRequestResponse();

        DataBase db = new DataBase();

        // A null OrderRequest means this is a quote, so the RFQ and RFQHeader elements take the
        // place of the order elements.
        if (xmlRequest == null)
        {
            //if not OrderRequest use RFQ :
            xmlRequest = GetElement(doc, "RFQ", "cXML");
            xmlReqHead = GetElement(doc, "RFQHeader", "cXML");
            if (xmlRequest == null)
            {
                orderResponse.newJobId = 0;
                orderResponse.logInfo = sLogInfo;
                orderResponse.newJobNo = sSavedAs;
                return orderResponse;
            }

            nNewJobType++;
        }
        else
        {
            var reqType = GetAttrVal(xmlReqHead, "type");
            if (reqType == "RFQ")
                nNewJobType++;
        }
        //XmlHeader
        var externalPOName = GetElemVal(xmlHead, "From|Credential", "domain", "CompanyName");
        var externalPOId = GetAttrVal(xmlHead, "From|Credential", "domain");
        var externalPONumber = GetElemVal(xmlHead, "From|Credential|Identity");

        var internalPOId = GetAttrVal(xmlHead, "To|Credential", "domain");
        var internalPONumber = GetElemVal(xmlHead, "To|Credential|Identity");

        var senderDomain = GetAttrVal(xmlHead, "Sender|Credential", "domain");
        var senderIdentity = GetElemVal(xmlHead, "Sender|Credential|Identity");

        // The order id comes from the orderID attribute when present, otherwise from an ID element
        // under the header.
        var orderID = GetAttrVal(xmlReqHead, "orderID");
        if (orderID == "")
            orderID = GetElemVal(xmlReqHead, "ID");

        var orderDate = GetAttrVal(xmlReqHead, "orderDate");

        // Money amounts go through Functions.ToDec. A missing element gives an empty string to
        // convert.
        var orderTotal = GetElemValD(xmlReqHead, "Total|Money");
        var orderTax = GetElemValD(xmlReqHead, "Tax|Money");
        var sTaxDesc = GetElemVal(xmlReqHead, "Tax|Description");
        var sTaxRate = GetAttrVal(xmlReqHead, "Tax|TaxDetail", "percentageRate");
        var orderShipping = GetElemValD(xmlReqHead, "Shipping|Money");
        var orderPostage = GetElemValD(xmlReqHead, "Postage|Money");
        var orderPaid = GetElemValD(xmlReqHead, "Payment|Money");
        var sShippingDesc = GetElemVal(xmlReqHead, "Shipping|Description");
        var sPaymentDesc = GetElemVal(xmlReqHead, "Payment|Type");

        // The customer number is the first non-empty value from five sources, tried in this order.
        // A DUNS credential on From is only used when the SiteIntegration-CustomerID extrinsic is
        // empty.
        var sXmlCusNo = GetElemVal(xmlReqHead, "Extrinsic", "name", "SiteIntegration-CustomerID");
        if (sXmlCusNo == "")
            sXmlCusNo = GetElemVal(xmlHead, "From|Credential", "domain", "DUNS");
        if (sXmlCusNo == "")
            sXmlCusNo = GetElemVal(xmlReqHead, "Extrinsic", "name", "AlneToCustomerNo");

        if (sXmlCusNo == "")
            sXmlCusNo = GetElemVal(xmlReqHead, "Extrinsic", "name", "BillingAddressInteropID");

        if (sXmlCusNo == "")
            sXmlCusNo = GetElemVal(xmlReqHead, "Extrinsic", "name", "BuyerInteropID");

        // A positive number from the XML is replaced by what the Customers query returns for it,
        // so only a number the table confirms should stay positive for the checks below.
        var nCusNo = Functions.ToInt(sXmlCusNo);
        if (nCusNo > 0)
        {
            nCusNo = db.GetFieldI("SELECT CusNo FROM Customers WHERE CusNo=" + nCusNo);
        }

        var sJobTitle = GetElemVal(xmlReqHead, "Extrinsic", "name", "JobTitle");
        // The PO number extrinsic is looked for first in the request header, then anywhere under
        // the request element.
        var sCusPO = GetElemVal(xmlReqHead, "Extrinsic", "name", "Purchase Order Number:");
        if (sCusPO == "")
            sCusPO = GetElemVal(xmlRequest, "Extrinsic", "name", "Purchase Order Number:");

        var sDiscount = GetElemVal(xmlReqHead, "Extrinsic", "name", "Discount");
        decimal dDiscount;
        // TryParse leaves dDiscount at 0 when the extrinsic is missing or not a number.
        decimal.TryParse(sDiscount, out dDiscount);

        // The order note is built with "<br/>" separators, which are turned into CRLF when it is
        // stored on the job.
        var WOrderNote = "";
        if (orderTotal != 0)
            Functions.AddText(ref WOrderNote, string.Format("Total = {0}", orderTotal), "<br/>", "");
        if (orderTax > 0)
        {
            Functions.AddText(ref WOrderNote, string.Format("Tax  = {0}", orderTax), "<br/>", "");
            Functions.AddText(ref WOrderNote, string.Format("- Tax Description: {0}", sTaxDesc), "<br/>", "");
            Functions.AddText(ref WOrderNote, string.Format("- Tax PercentageRate: {0}", sTaxRate), "<br/>", "");
        }
        if (orderPaid != 0)
            Functions.AddText(ref WOrderNote, string.Format("Paid = {0} by {1}", orderPaid, sPaymentDesc), "<br/>", "");

        // Request-level extrinsics are limited to direct children of the request, while header
        // extrinsics include nested ones. Header Comments follow.
        Functions.AddText(ref WOrderNote, GetExtrinsics(xmlRequest, false), "<br/>", "");
        Functions.AddText(ref WOrderNote, GetExtrinsics(xmlReqHead, true), "<br/>", "");

        Functions.AddText(ref WOrderNote, GetComments(xmlReqHead), "<br/>", "");

        // Each New*Set call returns a table with one blank row. Row 0 is filled from the XML and
        // saved only when it is needed.
        var ds = db.NewJobSet();
        var dr = ds.Rows[0];

        var dsContact = db.NewContactSet();
        var drContact = dsContact.Rows[0];

        var dsBillTo = db.NewShiptoSet();
        var drBillTo = dsBillTo.Rows[0];

        var dsShipTo = db.NewShiptoSet();
        var drShipTo = dsShipTo.Rows[0];


        // FillBuyer sets Type to 1 only when a Contact element exists, and later steps test that
        // Type before saving a new contact.
        FillBuyer(xmlReqHead, "Contact", drContact);

        // FillAddress fills the row, sets Type to 1 and looks up a matching customer into the
        // row's CusNo.
        FillAddress(xmlReqHead, "BillTo|Address", drBillTo);
        FillAddress(xmlReqHead, "ShipTo|Address", drShipTo);

        // A customer number taken from the XML wins over the customers matched by address.
        var nCusIdFromBillTo = nCusNo > 0 ? nCusNo : Functions.ToInt(drBillTo["CusNo"]);
        var nCusIdFromShipTo = nCusNo > 0 ? nCusNo : Functions.ToInt(drShipTo["CusNo"]);

        var nCusIdFromContact = nCusNo;

        var nBuyerNo = 0;
        var nShiptoNo = 0;
        var nNewBuyerNo = 0;
        var nNewShipToNo = 0;

        // FillAddress stores an address Email in ShipNote, so the bill-to and then the ship-to
        // email stand in for a missing contact email.
        var sContactEmail = drContact["Email"].ToString();
        if (sContactEmail == "")
            sContactEmail = drBillTo["ShipNote"].ToString();
        if (sContactEmail == "")
            sContactEmail = drShipTo["ShipNote"].ToString();

        // Apostrophes in the email are doubled for the SQL literal. When the customer is already
        // known, matches are limited to that customer.
        if (sContactEmail != "")
        {
            string scusNo = (nCusNo > 0) ? string.Format(" and Customers.CusNo={0}", nCusNo) : "";
            string sEMailQuery = string.Format("SELECT Contacts.ContactNo, Contacts.CusNo FROM Contacts INNER JOIN Customers ON Contacts.CusNo = Customers.CusNo WHERE Customers.CusStatus<>2 and Contacts.CusNo <> 31 and Contacts.Type<>2 and Contacts.Email = '{0}'{1}",
                sContactEmail.Replace("'", "''"), scusNo);
            DataTable dt = db.GetDataTable(sEMailQuery, "dataset");

            // A single matching contact fixes both the buyer and the customer.
            if (dt.Rows.Count == 1)
            {
                nBuyerNo = Functions.GetCellI(dt, "ContactNo", 0);
                nCusIdFromContact = Functions.GetCellI(dt, "CusNo", 0);
            }
            else if (dt.Rows.Count > 1)
            {
                // With several matches the bill-to customer is tried first and then the ship-to
                // customer. For example, 3 contacts share the email and the bill-to address
                // matched customer 12: the query gains "Contacts.CusNo = 12", and a hit picks that
                // contact and customer 12.
                if (nCusIdFromBillTo > 0)
                {
                    nBuyerNo = db.GetFieldI(sEMailQuery + " and Contacts.CusNo = " + nCusIdFromBillTo);
                    if (nBuyerNo > 0)
                        nCusIdFromContact = nCusIdFromBillTo;
                }
                // Only runs when nCusNo was 0 and the bill-to customer found no contact. A known
                // nCusNo keeps nCusIdFromContact non-zero, which skips this step and the note
                // below.
                if (nCusIdFromContact == 0 && nCusIdFromShipTo > 0)
                {
                    nBuyerNo = db.GetFieldI(sEMailQuery + " and Contacts.CusNo = " + nCusIdFromShipTo);
                    if (nBuyerNo > 0)
                        nCusIdFromContact = nCusIdFromShipTo;
                }
                // When several matches remain unresolved, no buyer is chosen and the count is
                // written into the order note.
                if (nCusIdFromContact == 0)
                {
                    nBuyerNo = 0;
                    Functions.AddText(ref WOrderNote, "Found " + dt.Rows.Count + " contacts with the same email! Therefore none selected.", "<br/>", "");
                }
            }
        }

        // When no contact decided it, the customer falls back to the XML number, then the bill-to
        // match, then the ship-to match.
        if (nCusIdFromContact == 0)
        {
            if (nCusNo > 0)
                nCusIdFromContact = nCusNo;
            else if (nCusIdFromBillTo > 0)
                nCusIdFromContact = nCusIdFromBillTo;
            else if (nCusIdFromShipTo > 0)
                nCusIdFromContact = nCusIdFromShipTo;
        }

        // With no customer found, a new "Web Customer" is added. If that also returns 0, the job
        // goes to customer 31 with no buyer.
        if (nCusIdFromContact == 0)
            nCusIdFromContact = db.AddCustomer(20, "Web Customer");
        if (nCusIdFromContact == 0)
        {
            nCusIdFromContact = 31;
            nBuyerNo = 0;
        }

        // The chosen customer's row supplies default price level, tax, ship-via, sales rep, terms
        // and location for the job and its items.
        var dsCustomer = db.GetDataByID("CUS_1", nCusIdFromContact, 0);
        int nDefPriceLevel = Functions.GetCellI(dsCustomer, "PriceLevel", 0);
        int nDefTaxNo = Functions.GetCellI(dsCustomer, "Tax", 0);

        // The list entries are added once per ItemOut, in the same order as the rows of ds2, so
        // index row in the save loop refers to the same ItemOut in every list.
        List<int> arrayLineLevel = new List<int>();
        List<int> arrayParentLevel = new List<int>();
        List<string> arrayExTempExternal = new List<string>();
        List<string> arrayMemos = new List<string>();
        List<string> arrayExtNames = new List<string>();
        List<List<string>> arrayMoreUrls = new List<List<string>>();
        List<decimal> arrayItemPrices = new List<decimal>();
        var ds2 = db.NewItemSet();
        var dr2 = ds2.Rows[0];

        string sPreDue = "";
        int nNum = 0;

        //ItemOutS:
        var itemOuts = doc.Descendants("ItemOut").Select(el => el);
        // ItemOut elements are taken from anywhere in the document.
        foreach (XElement itemOut in itemOuts)
        {
            var itemDetail = GetElement(itemOut, "ItemDetail");
            // The first ItemOut fills the row that NewItemSet created. Each later one adds a fresh
            // row initialised by InitRow.
            if (++nNum > 1)
            {
                dr2 = ds2.NewRow();
                Functions.InitRow(dr2, ds2.Columns);
                ds2.Rows.Add(dr2);
            }

            var lineLevel = GetAttrValI(itemOut, "lineNumber");
            arrayLineLevel.Add(lineLevel);

            var parentLevel = GetAttrValI(itemOut, "parentLineNumber");
            arrayParentLevel.Add(lineLevel);

            // The template key is the first non-empty of five XML sources.
            var sIntTemp = GetElemVal(itemDetail, "Extrinsic", "name", "External Template");
            if (sIntTemp == "")
                sIntTemp = GetElemVal(itemOut, "ItemID|SupplierPartID");
            if (sIntTemp == "")
                sIntTemp = GetElemVal(itemOut, "ItemID|SupplierPartAuxiliaryID");
            if (sIntTemp == "")
                sIntTemp = GetElemVal(itemDetail, "Extrinsic", "name", "productInteropID");
            if (sIntTemp == "")
                sIntTemp = GetElemVal(itemDetail, "Extrinsic", "name", "TemplateNumber");
            // A key without "-" gets "-" plus the ItemNumber (or OrderItemNumber) extrinsic's
            // value attribute, for example "T100" with ItemNumber value "3" becomes "T100-3". A
            // "-" in the key later lets every template item take the XML description.
            if (!sIntTemp.Contains("-"))
            {
                var sItemNum = GetExtrinsics(itemDetail, true, "ItemNumber");
                if (sItemNum == "")
                    sItemNum = GetExtrinsics(itemDetail, true, "OrderItemNumber");
                if (sItemNum != "")
                    sIntTemp = sIntTemp + "-" + sItemNum;
            }
            arrayExTempExternal.Add(sIntTemp);

            // ShortName is preferred. Otherwise the whole Description text is used, and an empty
            // one leaves the row's default description.
            var sDesc = GetElemVal(itemOut, "ItemDetail|Description|ShortName");
            if (sDesc == "")
                sDesc = GetElemVal(itemOut, "ItemDetail|Description");
            if (sDesc != "")
                dr2["Description"] = sDesc;

            var nQty = GetAttrValI(itemOut, "quantity");
            dr2["ChargeQty"] = nQty;

            // Sheets come from the sheets attribute, then the "Number of Names" extrinsic value,
            // then the text of a "Sheets" extrinsic.
            var nSheets = GetAttrValI(itemOut, "sheets");
            if (nSheets == 0)
                nSheets = Functions.ToIntFromTo(GetExtrinsics(itemDetail, true, "Number of Names"), 0, 2);
            if (nSheets == 0)
                int.TryParse(GetElemVal(itemDetail, "Extrinsic", "name", "Sheets"), out nSheets);
            if (nSheets >= 0)
                dr2["Sheets"] = nSheets;

            // if price not from ordered configuration then calc :
            decimal dItemPrice = GetElemValD(itemOut, "ItemDetail|ItemPrice|Money");
            // Price comes from ItemPrice, then Price, and only then from UnitPrice through
            // CalcWebPrice. A result of 0 means no XML price, and the template price is kept.
            if (dItemPrice == 0)
                dItemPrice = GetElemValD(itemOut, "ItemDetail|Price|Money");
            if (dItemPrice == 0)
            {
                var dUnitPrice = GetElemValD(itemOut, "ItemDetail|UnitPrice|Money");
                var sUnit = GetElemVal(itemDetail, "UnitOfMeasure");
                dItemPrice = CalcWebPrice(dUnitPrice, nQty, nSheets, sUnit);
            }

            // The item memo collects the item's extrinsics, comments, classification, per-item
            // ship-to, due date and ID, and it is later written into the saved item's note.
            var sMemo = "";
            Functions.AddText(ref sMemo, GetExtrinsics(itemDetail, true), "<br/>", "");
            Functions.AddText(ref sMemo, GetComments(itemDetail), "<br/>", "");
            Functions.AddText(ref sMemo, GetElemVal(itemDetail, "Classification"), "<br/>", "- Classification: ");

            var sItemShipTo = GetElemValsAnd(itemOut, "ShipTo|Address", false);
            if (sItemShipTo != "")
            {
                Functions.AddText(ref sMemo, "\r\nSHIP TO:\r\n" + sItemShipTo, "<br/>", "");
                // Type is still 0 only when no header ShipTo address was filled. The first item
                // carrying a ship-to then fills drShipTo, and FillAddress sets Type to 1, so later
                // items leave it alone.
                if ((Byte)drShipTo["Type"] == 0)
                    FillAddress(itemOut, "ShipTo|Address", drShipTo);
            }

            // Only the first non-empty requested delivery date becomes the job's due date. Every
            // item's date still goes into its own memo.
            var sDue = GetAttrVal(itemOut, "requestedDeliveryDate");
            if (sDue != "")
            {
                Functions.AddText(ref sMemo, "- Due " + sDue, "<br/>", "");
                if (sPreDue == "")
                    sPreDue = sDue;
            }
            // An ID element's domain attribute labels the ID value in the memo.
            var sId = GetAttrVal(itemOut, "ID", "domain");
            if (sId != "")
                Functions.AddText(ref sMemo, string.Format("- {0} ID: {1}", sId, GetElemVal(itemOut, "ID")), "<br/>", "");

            arrayItemPrices.Add(dItemPrice);
            arrayMemos.Add(sMemo);
            arrayExtNames.Add(GetElemVal(itemDetail, "URL"));
            var moreUrls = new List<string>();
            // Collects extrinsic values named URL1, URL2 and so on. After the item is saved, each
            // one is downloaded against the new item.
            arrayMoreUrls.Add(moreUrls);
            //not in cXML!
            int i = 1;
            var itemDetails = doc.Descendants("ItemDetail");
            foreach (XElement iDetail in itemDetails)
            {
                var Extrinsics = iDetail.Elements("Extrinsic");
                foreach (XElement extrinsic in Extrinsics)
                {
                    var sUrl = GetElemVal(itemDetail, "Extrinsic", "name", "URL" + i);
                    if (sUrl != "")
                    {
                        moreUrls.Add(sUrl);
                        i++;
                    }
                }//End Foreach Extrinsic
            }//End Foreach ItemDetail
        }//End Foreach ItemOut

        // Without any ItemOut, no job is saved. A customer added by AddCustomer above is left in
        // place.
        if (nNum == 0)
        {
            orderResponse.newJobId = 0;
            orderResponse.logInfo = sLogInfo;
            orderResponse.newJobNo = sSavedAs;
            return orderResponse;
        }

        //Save NEW Buyer :
        if (nBuyerNo == 0 && (Byte)drContact["Type"] == 1)
        {
            // Creates a new contact only when no buyer was matched and the XML had a Contact.
            // FindBuyer first tries the email within the chosen customer, and a new contact gets
            // "?" as user name and password.
            nBuyerNo = FindBuyer(nCusIdFromContact, drContact);
            if (nBuyerNo == 0)
            {
                drContact["CusNo"] = nCusIdFromContact;
                drContact["UserName"] = "?";
                drContact["Password"] = "?";
                nNewBuyerNo = nBuyerNo = db.SaveNewContact(dsContact, 0);
            }
        }

        //Save NEW ShipTo:
        if ((Byte)drShipTo["Type"] == 1)
        {
            // A ship-to filled from XML is matched within the chosen customer by company, address
            // and attention, and is saved as new only when none matches. New ship-tos get 255 for
            // ShipBy and TaxBy.
            nShiptoNo = FindShipto(nCusIdFromContact, drShipTo);
            if (nShiptoNo == 0)
            {
                drShipTo["CusNo"] = nCusIdFromContact;
                drShipTo["ShipBy"] = 255;
                drShipTo["TaxBy"] = 255;
                drShipTo["UseDefaultTax"] = 0;
                nNewShipToNo = nShiptoNo = db.SaveNewShipTo(dsShipTo, 0);
            }
        }

        //Fill ShipTo from Buyer:
        if (nBuyerNo > 0 && nNewBuyerNo == 0 && nShiptoNo == 0)
        {
            // An existing buyer that was not just created, with no ship-to settled, supplies its
            // own default Shipto number.
            dsContact = db.GetContact(nBuyerNo);
            nShiptoNo = Functions.GetCellI(dsContact, "Shipto", 0);
        }

        //Fill or update Job Data from ShipTo:
        if (nShiptoNo > 0 && nNewShipToNo == 0)
        {
            // An existing ship-to overrides the customer's tax number unless its TaxBy is 255, and
            // it supplies the shipping charge when the XML gave none.
            dsShipTo = db.GetShipto(nShiptoNo);
            int nTaxBy = Functions.GetCellI(dsShipTo, "TaxBy", 0);
            if (nTaxBy != 255)
                nDefTaxNo = nTaxBy;
            if (orderShipping == 0)
                orderShipping = Functions.GetCellD(dsShipTo, "ShipCharge", 0);
        }

        // -1 means no ship method was found yet.
        var nVia = -1;
        //Default or edit values from XML :
        //value from shipping at order :
        if (sShippingDesc != "")
        {
            // The XML shipping description is matched by name in ShipBy. With no match, the text
            // goes into the order note instead.
            var ShipDs = db.GetDataTable(string.Format("SELECT ShipBy.[No] FROM ShipBy WHERE ShipBy.Name = '{0}'",
                                            sShippingDesc.Replace("'", "''")), "dataset");
            if (ShipDs.Rows.Count > 0)
                nVia = Functions.GetCellI(ShipDs, 0, 0);
            else
                Functions.AddText(ref WOrderNote, "Ship by " + sShippingDesc, "<br/>", "");
        }
        // Falls back to the customer's ShipVia.
        if (nVia == -1)
            nVia = Functions.GetCellI(dsCustomer, "ShipVia", 0);

        // An empty JobTitle extrinsic makes the order id the title. The PO likewise falls back to
        // the order id.
        dr["Title"] = sJobTitle!="" ? sJobTitle : orderID;
        dr["JobType"] = nNewJobType;
        dr["CSRNo"] = nDefCSRNo;
        dr["CusNo"] = nCusIdFromContact;
        dr["BuyerNo"] = nBuyerNo;
        dr["ShiptoNo"] = nShiptoNo;
        dr["Creator"] = "1"; // set (System) user
        dr["PO"] = (sCusPO != "") ? sCusPO : orderID;
        dr["WOrderNote"] = WOrderNote.Replace("<br/>","\r\n");
        // DateIn is stored as the current date in the current culture's short date format.
        dr["DateIn"] = DateTime.Now.ToShortDateString();
        dr["Discount"] = dDiscount;
        dr["Shipping"] = orderShipping;
        dr["Postage"] = orderPostage;
        dr["Tax"] = orderTax;
        //Set fallowing information only for ExportWO :
        string retVal = "";
        double nExportVersion = 0;
        DataTable dtCusAlert = db.GetDataTable("SELECT * FROM CustomerAlerts", "dataset");
        foreach (DataRow drCustAlert in dtCusAlert.Rows)
        {
            if (drCustAlert["AlertType"].ToString() == "99")//This is a CustomerAlert add to identify that subscriber is new with new webexport file
            {
                retVal = drCustAlert["AlertText"].ToString();
                nExportVersion = Convert.ToDouble(retVal);
                break;
            }
        }
        // Only when that number is above 2018.9 are the web order id and the sender identity
        // stored on the job.
        if (nExportVersion > 2018.9)//This is a new subscriber
        {
            dr["WebJobID"] = orderID;
            dr["WebSiteID"] = senderIdentity;
        }
        //Set (not in XML) values from Customer not used in ExportWO :
        dr["ViaDue"] = nVia;  //Ship_By
        dr["SRepNo"] = Functions.GetCellI(dsCustomer, "SRepNo", 0);
        dr["TaxNo"] = nDefTaxNo; //from customer or shipto
        dr["TermsNo"] = Functions.GetCellI(dsCustomer, "Terms", 0);
        dr["Location"] = Functions.GetCellI(dsCustomer, "Location", 0);
        DateTime dtDue;
        // The first due date is stored only when it parses as a date.
        if (sPreDue != "" && DateTime.TryParse(sPreDue, out dtDue))
            dr["DateDue"] = dtDue;

        // The job number is fetched per job type before saving. SaveNewJob then returns the id
        // that every item below is attached to, and that GetTotalItemSheets needs.
        int nNewJobNo = db.GetNextJobNo(nNewJobType);
        dr["JobNo"] = nNewJobNo;
        dr["Guid"] = Guid.NewGuid().ToString(); 
        //Save new job :
        int nNewJobId = db.SaveNewJob(ds, 0);

        string sItems = "";
        // Counts saved top-level items across all ItemOuts. It is raised only for template items
        // with SubNo below 2 and for placeholder items, and it is passed to SaveNewItem.
        int nItemOrder = 0;

        // Additional branches:
        for (int row = 0; row < ds2.Rows.Count; row++)
        {
            // Values are read back from the row and from the list entries at the same index.
            dr2 = ds2.Rows[row];
            //
            var desc = dr2["Description"].ToString();
            var dXmlPrice = arrayItemPrices[row];
            var qty = Functions.ToInt(dr2["ChargeQty"]);
            var sheets = Functions.ToInt(dr2["Sheets"]);
            // DownloadItemDoc returns a document name. That name is attached only to the first
            // item saved for this ItemOut and is cleared right after.
            var URL = arrayExtNames[row];

            //Get doc item template merged :
            var sDocName = Files.DownloadItemDoc(URL, nCusIdFromContact);

            //Get item by external template from externam system given :
            string sTempNo = arrayExTempExternal[row];
            // Template items are looked up by the external key, quantity and sheets. An empty
            // result leads to the placeholder branch below.
            var bTempExist = false;
            var itemsDt = db.GetItemsByJobNo(sTempNo, qty, Constants.TEMPLATE, ref bTempExist, sheets);
            var foundItems = itemsDt.Rows.Count > 0;

            var nIntTempSheetsChanged = 0;

            sItems += string.Format("\nDescription:{0}, Quantity:{1}, Price:{2}, CopyPasteOption:{3}", desc, qty, dXmlPrice, foundItems.ToString());
            if (foundItems)
            {
                // With a "-" in the key, every top-level template item takes the XML description.
                // Without it, only the first item of the whole job does, because nItemOrder is not
                // reset per ItemOut.
                var bCanChange = sTempNo.Contains("-");
                var bSheetchanged = false;

                // Starts as the XML sheets and is replaced by the value worked out for each
                // template item. Paper services that follow use the latest value.
                nIntTempSheetsChanged = sheets;

                for (int nItemRow = 0; nItemRow < itemsDt.Rows.Count; nItemRow++)
                {
                    DataRow drItem = itemsDt.Rows[nItemRow];
                    int nCopyfromService = Functions.ToInt(drItem["SerNo"]);
                    int nSubAssembly = Functions.ToInt(drItem["SubNo"]);

                    // Rows with SerNo 0 are items. Rows with a service number are services copied
                    // with the template, and they are only adjusted when sheets changed.
                    if (nCopyfromService == 0)
                    {
                        if (nSubAssembly < 2)
                        {
                            nItemOrder++;
                            if (bCanChange || nItemOrder == 1)
                            {
                                if (desc != "")
                                    drItem["Description"] = desc;
                            }
                        }

                        var dbItemQty = Functions.ToInt(drItem["ChargeQty"]);
                        var nJobIdFromTemplate = Functions.ToInt(drItem["JobID"]);
                        var nTempType = db.GetJobType(nJobIdFromTemplate);

                        int nNewSheets = 0;
                        // For template-type jobs, Covrg 2 takes the XML sheets. Covrg 3 asks
                        // ItemPrice for the total sheets on the new job and uses the XML sheets
                        // when that returns 0. Any other Covrg leaves 0, which keeps the template
                        // sheets.
                        if (nTempType == Constants.TEMPLATE)  // intloader
                        {
                            int nCovers = Functions.ToInt(drItem["Covrg"]);
                            var nItemNo = Functions.ToInt(drItem["ItemNo"]);

                            switch (nCovers)
                            {
                                case 2: nNewSheets = sheets; break;
                                case 3:
                                    {
                                        ItemPrice item = new ItemPrice();
                                        nNewSheets = item.GetTotalItemSheets(nNewJobId, nItemNo, nSubAssembly, sheets);
                                        nNewSheets = (nNewSheets == 0) ? sheets : nNewSheets;
                                    }
                                    break;
                            }
                            nIntTempSheetsChanged = nNewSheets;
                        }

                        var dbSheets = Functions.ToInt(drItem["Sheets"]);
                        var dbItemPrice = Functions.ToDec(drItem["Price"]);
                        var bMix = (Byte)drItem["Mix"] > 0;
                        // Quantity is replaced only by a positive XML value that differs from the
                        // template's value.
                        var bChangeQty = qty > 0 && qty != dbItemQty;
                        var bChangePrice = dXmlPrice > 0; //price from xml

                        string sNote = "WEB ORDER: ";
                        if (bChangeQty)
                        {
                            Functions.AddText(ref sNote, string.Format("- Quantity: {0} (was {1})", qty, dbItemQty), "<br/>", "");
                            drItem["ChargeQty"] = qty;
                        }
                        // A sheet change sets bSheetchanged. Service rows after this item in
                        // itemsDt then copy the new sheets into paper services, so this depends on
                        // services following their item in the table.
                        if (nNewSheets > 0 && nNewSheets != dbSheets)
                        {
                            bSheetchanged = true;
                            Functions.AddText(ref sNote, string.Format("- Sheets: {0} (was {1})", nNewSheets, dbSheets), "<br/>", "");
                            drItem["Sheets"] = nNewSheets;
                        }
                        // A differing XML price is always noted. It is written into the row, with
                        // Regis set to USE_WEB_PRICE, only for non-mixed items with SubNo 0.
                        if (bChangePrice)
                        {
                            if (dXmlPrice != dbItemPrice)
                                Functions.AddText(ref sNote, string.Format("- Price: {0}", dXmlPrice), "<br/>", "");
                            if (!bMix && nSubAssembly == 0)
                            {
                                drItem["Price"] = dXmlPrice;
                                drItem["Regis"] = Constants.USE_WEB_PRICE;
                            }
                        }
                        Functions.AddText(ref sNote, arrayMemos[row], "<br/>", "");
                        // The template item's own note is added after the web order text with a
                        // TEMPLATE NOTE heading, and the "<br/>" separators are then turned into
                        // CRLF.
                        Functions.AddText(ref sNote, drItem["Note"].ToString(), "\r\n\r\nTEMPLATE NOTE:\r\n", "");
                        Functions.AddText(ref sNote, URL, "<br/>", "");
                        drItem["Note"] = sNote.Replace("<br/>","\r\n"); // write in memol 

                        // Side2 takes the customer's price level unless it already holds 4.
                        int nSide = Functions.ToInt(drItem["Side2"]);
                        if(nSide!=4)
                            drItem["Side2"] = nDefPriceLevel; 
                    }
                    else if (bSheetchanged) // if sheets changed set new sheets in paper services
                    {
                        // For a service row, the service category decides whether it is paper.
                        // Only paper services take the changed sheet count.
                        string qStr = "SELECT CatNo FROM Services WHERE SerNo=" + Functions.ToText(nCopyfromService);
                        int nServCatNo = db.GetFieldI(qStr);
                        if (ItemPrice.IsPAPER(nServCatNo))
                            drItem["Sheets"] = nIntTempSheetsChanged;
                    }

                    //save new
                    int nNewItemID = db.SaveNewItem(itemsDt, nItemRow, nNewJobId, nItemOrder, sDocName);
                    // SaveNewItem copies row nItemRow into the new job. Extra URL documents go to
                    // the first saved row only, and the main document name is cleared after its
                    // first use.
                    if (nItemRow == 0)
                        foreach (var sMoreUrl in arrayMoreUrls[row])
                            Files.DownloadItemDoc(nNewItemID, sMoreUrl, nCusIdFromContact);
                    if (sDocName != "")
                        sDocName = "";
                }
            }
            else
            {
                // not found so ADD new empty branch and put link in note:
                string sNote = "WEB ORDER: ";
                // No template matched, so one item is saved from the XML row. Its cost and price
                // are 0, and the XML price, memo and document name go into its note.
                if (dXmlPrice > 0)
                    Functions.AddText(ref sNote, string.Format("- Price: {0}", dXmlPrice), "<br/>", "");

                Functions.AddText(ref sNote, arrayMemos[row], "<br/>", "");
                Functions.AddText(ref sNote, sDocName, "<br/>", "");

                // SubNo and SerNo 0 mark it as a plain top-level item, and it gets the customer's
                // price level.
                dr2["SubNo"] = "0";
                dr2["SerNo"] = "0";
                dr2["Cost"] = 0;
                dr2["Price"] = 0;
                dr2["Side2"] = nDefPriceLevel;
                dr2["Note"] = sNote.Replace("<br/>","\r\n");

                nItemOrder++;
                int nNewItemID = db.SaveNewItem(ds2, row, nNewJobId, nItemOrder, sDocName);
                foreach (var sMoreUrl in arrayMoreUrls[row])
                    Files.DownloadItemDoc(nNewItemID, sMoreUrl, nCusIdFromContact);
            }
            // Cleared so nothing carries over to the next ItemOut.
            URL = sDocName = "";
        }

        // sSavedAs and sLogInfo are value parameters, so the caller gets these only through the
        // returned response.
        sSavedAs = string.Format("{0} {1}", db.JobTypeName(nNewJobType), dr["JobNo"]);
        // The log line is tab-separated in the order saved-as, contact email, sender domain and
        // identity, From domain and identity, To domain and identity.
        sLogInfo = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", sSavedAs, sContactEmail, senderDomain, senderIdentity,
            externalPOId, externalPONumber, internalPOId, internalPONumber);

        orderResponse.newJobId = nNewJobId;
        orderResponse.logInfo = sLogInfo;
        orderResponse.newJobNo = sSavedAs;

        return orderResponse;
    }

    /// <summary>
    /// Xml functions
    /// </summary>
    public XElement GetElement(XDocument doc, string sElemNames, string sFirstTag = "cXML")
    {
        // Returns null unless the document's root element is named sFirstTag, because doc.Element
        // then gives null.
        return GetElement(doc.Element(sFirstTag), sElemNames);
    }

    /// <summary>
    /// Each name in the "|" path is searched among all descendants of the current element, not only
    /// its children. A one-name path returns the first match. In a longer path each step moves to
    /// the last match. For example, "From|Credential" with two Credential elements under From
    /// resolves to the second one. Any step without a match returns null.
    /// </summary>
    public XElement GetElement(XElement xParent, string sElemNames)
    {
        if (xParent == null)
            return null;

        var nodes = Functions.Split(sElemNames, "|", false); // internaly used nodes
        // find node by node
        foreach (var sNodeName in nodes)
        {
            var firstNode = false;
            var nodeElements = xParent.Descendants(sNodeName);
            foreach (var nodeElem in nodeElements)
            {
                if (nodes.Length == 1)
                    return (nodeElem);

                xParent = nodeElem;
                firstNode = true;
            }
            if(!firstNode)
                return (null);
        }
        //found
        return xParent;
    }

    /// <summary>
    /// The part of the path before the last "|" is resolved by GetElement, and the last name is
    /// then searched under it. With bAllElements false only direct children count. A missing parent
    /// gives null, which callers treat as no elements.
    /// </summary>
    public IEnumerable GetElements(XElement xParent, string sElemNames, bool bAllElements)
    {
        var sElemName = sElemNames;

        var nPos = sElemNames.LastIndexOf("|");
        if (nPos > 0)
        {
            xParent = GetElement(xParent, sElemNames.Substring(0, nPos));
            sElemName = sElemNames.Substring(nPos + 1);
        }

        if (xParent == null)
            return null;

        if (bAllElements)
            return xParent.Descendants(sElemName).Select(el => el);
        else
            return xParent.Descendants(sElemName).Where(el => el.Parent == xParent); ;
    }

    public int GetElemValI(XElement xParent, string sElemNames)
    {
        // Converts the element text through Functions.ToInt. A missing element gives an empty
        // string to convert.
        return Functions.ToInt(GetElemVal(xParent, sElemNames));
    }
    public decimal GetElemValD(XElement xParent, string sElemNames)
    {
        return Functions.ToDec(GetElemVal(xParent, sElemNames));
    }

    /// <summary>
    /// Value joins all text inside the element, including nested elements, and passes it through
    /// WebPage.Decode.
    /// </summary>
    public string GetElemVal(XElement xParent, string sElemNames)
    {
        return GetElemVal(GetElement(xParent, sElemNames));
    }
    /// <summary>
    /// XElement.Value is never null, so a null element is the only case that returns "".
    /// </summary>
    public string GetElemVal(XElement Element)
    {
        if (Element != null)
        {
            if (Element.Value != null)
               return WebPage.Decode(Element.Value);
        }
        return "";
    }
    // Condition : attr of parent element
    public string GetElemVal(XElement xParent, string sElemNames, string sAttrName, string sAttrVal)
    {
        // Returns the text of the first direct child, under the resolved prefix, whose attribute
        // equals sAttrVal. Unlike the path overload, this text does not pass through
        // WebPage.Decode.
        var iElements = GetElements(xParent, sElemNames, false);
        if (iElements != null)
        {
            foreach (XElement xElem in iElements)
            {
                var xAttr = xElem.Attribute(sAttrName);
                if (xAttr != null && xAttr.Value == sAttrVal)
                    return xElem.Value;
            }
        }
        return "";
    }

    /// <summary>
    /// Flattens the element's subtree into bullets of "element name: text". Each text node is
    /// labelled with the most recently opened element. The first Read after MoveToContent steps
    /// past the root itself, so the root's attributes are never listed.
    /// </summary>
    public string GetElemValsAnd(XElement xParent, string sElemNames, bool bIncludeAttr)
    {
        xParent = GetElement(xParent, sElemNames);
        if (xParent == null)
            return "";

        var xReader = xParent.CreateReader();
        xReader.MoveToContent();
        var retVal = "";
        var sElemName = "";
        while (xReader.Read())
        {
            if (xReader.NodeType == XmlNodeType.Element)
            {
                sElemName = xReader.Name;
                if (bIncludeAttr)
                {
                    while (xReader.MoveToNextAttribute())
                        Functions.AddText(ref retVal, xReader.Name + ": " + xReader.Value, ", ", "");
                }
            }
            else if (xReader.NodeType == XmlNodeType.Text)
            {
                if (xReader.Value != "")
                {
                    Functions.AddBullet(ref retVal, sElemName, xReader.Value);
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// With sAttrName set, it returns the value attribute of the first Extrinsic with that name, or
    /// "" when that element has no value attribute. Without sAttrName, it builds a list: extrinsics
    /// with child elements add "name:", others add a bullet of their text, or of their value
    /// attribute when the text is empty.
    /// </summary>
    public string GetExtrinsics(XElement xParent, bool bAllElements, string sAttrName = "")
    {
        var iElements = GetElements(xParent, "Extrinsic", bAllElements);
        var sRetVal = "";
        if (iElements != null)
        {
            foreach (XElement xElem in iElements)
            {
                var xAttr_Name = xElem.Attribute("name");
                var xAttr_Value = xElem.Attribute("value");
                if (xAttr_Name != null)
                {
                    if (sAttrName != "")
                    {
                        if (sAttrName == xAttr_Name.Value)
                            return xAttr_Value != null ? xAttr_Value.Value : "";
                    }
                    else
                    {
                        if (xElem.HasElements)
                            Functions.AddText(ref sRetVal, xAttr_Name.Value + ":", "<br/>", "");
                        else if (xElem.Value != "")
                            Functions.AddBullet(ref sRetVal, xAttr_Name.Value, xElem.Value);
                        else if (xAttr_Value != null && xAttr_Value.Value != "")
                            Functions.AddBullet(ref sRetVal, xAttr_Name.Value, xAttr_Value.Value);
                    }
                }
            }
        }
        return sRetVal;
    }
    public string GetComments(XElement xParent)
    {
        // Collects every non-empty Comments element at any depth, joined with "<br/>".
        var iElements = GetElements(xParent, "Comments", true);
        var sRetVal = "";
        if (iElements != null)
        {
            foreach (XElement xElem in iElements)
            {
                if (xElem != null)
                {
                    if (xElem.Value != "")
                        Functions.AddText(ref sRetVal, xElem.Value, "<br/>", "");
                }
            }
        }
        return sRetVal;
    }

    public string GetAttrVal(XElement xParent, string sElemNames, string sAttrName)
    {
        // A null parent returns "". A path that does not resolve also ends as "" through the
        // single-element overload.
        if (xParent != null)
        {
            var xElem = GetElement(xParent, sElemNames);
            return GetAttrVal(xElem, sAttrName);
        }
        return "";
    }
    public int GetAttrValI(XElement xElem, string sAttrName)
    {
        // Converts the attribute value through Functions.ToInt. A missing attribute gives an empty
        // string to convert.
        return Functions.ToInt(GetAttrVal(xElem, sAttrName));
    }
    public string GetAttrVal(XElement xElem, string sAttrName)
    {
        // Returns "" for a null element, an empty attribute name or a missing attribute.
        if (xElem != null && !string.IsNullOrEmpty(sAttrName))
        {
            var xAttr = xElem.Attribute(sAttrName);
            if (xAttr != null)
                return xAttr.Value;
        }
        return "";
    }

    public void SetAttrVal(XElement xElem, string sAttrName, string sValue)
    {
        // XElement.SetAttributeValue adds or replaces the attribute, and removes it when sValue is
        // null.
        if (xElem != null && !string.IsNullOrEmpty(sAttrName))
            xElem.SetAttributeValue(sAttrName, sValue);
    }

    /// <summary>
    /// Type 1 on the row tells the caller that a contact was read from the XML. The Name text is
    /// split by Functions.ToArrayList into the First and Last columns.
    /// </summary>
    public void FillBuyer(XElement xParent, string sElemNames, DataRow row)
    {
        var xElem = GetElement(xParent, sElemNames);
        if (xElem != null)
        {
            var sName = GetElemVal(xElem, "Name");
            var array = Functions.ToArrayList(sName, " ", 2);
            row["Type"] = 1;
            row["Postion"] = GetAttrVal(xElem, "role");
            row["First"] = array[0].ToString();
            row["Last"] = array[1].ToString();
            row["Email"] = GetElemVal(xElem, "Email");
            row["Phone"] = GetPhoneNo(xElem);
        }
    }

    /// <summary>
    /// Fallbacks fill Attention from DeliverTo and Company from Name, and Email is kept in
    /// ShipNote. CusNo starts at 0 and is looked up only when both company and first street are
    /// present. BillTo paths match Customers by name and address. Any other path matches ship-to
    /// records by company, address and attention.
    /// </summary>
    public void FillAddress(XElement xParent, string sElemNames, DataRow row)
    {
        DataBase db = new DataBase();
        var xElem = GetElement(xParent, sElemNames);
        if (xElem != null)
        {
            var attention = GetElemVal(xElem, "Attention");
            var company = GetElemVal(xElem, "CompanyName");
            var contact = GetElemVal(xElem, "Name");
            var deliverTo = GetElemVal(xElem, "DeliverTo");

            if (attention == "")
                attention = deliverTo;
            if (company == "")
                company = contact;

            row["Attention"] = attention;
            row["Company"] = company;
            row["CusNo"] = 0;
            row["Type"] = 1;
            row["Phone"] = GetPhoneNo(xElem);
            row["ShipNote"] = GetElemVal(xElem, "Email");
            row["City"] = GetElemVal(xElem, "City");
            row["State"] = GetElemVal(xElem, "State");
            row["Zip"] = GetElemVal(xElem, "PostalCode");
            row["Country"] = GetElemVal(xElem, "Country");

            //there can be multiple streets , first is address, second address2
            var iElements = xElem.Descendants("Street");
            // The first Street goes to Address and the second to Address2, and any further ones
            // are appended to Address2 after ", ". This relies on the row's Address columns
            // starting as empty strings.
            foreach (var xElem2 in iElements)
            {
                if ((string)row["Address"] == "")
                    row["Address"] = xElem2.Value;
                else if ((string)row["Address2"] == "")
                    row["Address2"] = xElem2.Value;
                else
                    row["Address2"] += ", " + xElem2.Value;
            }

            string sName = row["Company"].ToString();
            string sAddress = row["Address"].ToString();

            if (string.IsNullOrEmpty(sName)|| string.IsNullOrEmpty(sAddress))
                return;

            if (sElemNames.Contains("BillTo"))
            {
                var sQry = "SELECT CusNo FROM Customers WHERE CusNo <> 31 and CusStatus <> 2" +
                    Where("Customers.Name", sName)+
                    Where("Customers.Address", sAddress);
                row["CusNo"] = db.GetFieldI(sQry);
            }
            else
            {
                var sQry = "SELECT Shipto.CusNo FROM Shipto INNER JOIN Customers ON Shipto.CusNo = Customers.CusNo WHERE Customers.CusStatus<>2 and Shipto.Type<>2 and Shipto.CusNo <> 31" +
                    Where("Shipto.Company", sName)+
                    Where("Shipto.Address", sAddress)+
                    Where("Shipto.Attention", row["Attention"].ToString());
                row["CusNo"] = db.GetFieldI(sQry);
            }
        }
    }

    /// <summary>
    /// When several TelephoneNumber elements exist, the last one wins. For example, area "555" and
    /// number "1234" give "555-1234", and a number alone gives "-1234". The Phone element is used
    /// only when both parts are empty.
    /// </summary>
    public string GetPhoneNo(XElement xParent)
    {
        var AreaOrCityCode = "";
        var Number = "";
        var iElements = xParent.Descendants("TelephoneNumber");
        foreach (var xElemPN in iElements)
        {
            AreaOrCityCode = GetElemVal(xElemPN, "AreaOrCityCode");
            Number = GetElemVal(xElemPN, "Number");
        }
        if (AreaOrCityCode == "" && Number == "")
            return GetElemVal(xParent, "Phone");

        return AreaOrCityCode + "-" + Number;
    }

    /// <summary>
    /// Matches a non-type-2 contact of the given customer by email. An empty email returns 0
    /// without a query.
    /// </summary>
    public int FindBuyer(int nCusNo , DataRow row)
    {
        DataBase db = new DataBase();

        var sEmail = row["Email"].ToString();
        if (!string.IsNullOrEmpty(sEmail))
        {
            var sQry = "SELECT ContactNo FROM Contacts WHERE Type<>2 and CusNo=" + nCusNo +
                       Where("Email", sEmail);
            return db.GetFieldI(sQry);
        }
        return 0;
    }
    /// <summary>
    /// Needs a street address. Company and attention are matched too, and an empty one matches only
    /// empty or NULL columns.
    /// </summary>
    public int FindShipto(int nCusNo, DataRow row)
    {
        DataBase db = new DataBase();

        var sName = row["Company"].ToString();
        var sAddress = row["Address"].ToString(); 
        if(!string.IsNullOrEmpty(sAddress))
        {
            var sQry = "SELECT ShiptoNo FROM Shipto WHERE Type <> 2 and CusNo=" + nCusNo +
                       Where("Company", sName) +
                       Where("Address", sAddress) +
                       Where("Attention", row["Attention"].ToString());
            return db.GetFieldI(sQry);
        }
        return 0;
    }

    /// <summary>
    /// An empty value matches an empty string or NULL. Any other value is written as a
    /// double-quoted literal with inner quotes doubled, for example Where("City", "A\"B") gives
    /// and  City = "A""B" .
    /// </summary>
    public string Where(string sField, string sValue, string sAnd=" and ")
    {
        if (string.IsNullOrEmpty(sValue))
            return sAnd + string.Format(" ({0} = '' or {0} is Null)", sField);
        return sAnd + string.Format(" {0} = \"{1}\" ", sField, sValue.Replace("\"", "\"\""));
    }

    /// <summary>
    /// Returns 0 unless quantity and unit price are both positive. Units are matched
    /// case-insensitively. For example, 500 at 30 per "M" gives 15.00. "TOTALSHEETS" with 100 at
    /// 0.125 and 4 sheets gives 12.50 × 4 = 50.00. A numeric unit is a pack size, so 500 at 10 per
    /// "250" gives 20.00. An unknown non-numeric unit returns 0.
    /// </summary>
    public decimal CalcWebPrice(decimal dUPrice, int nNewQty, int nNewSheets, string sUnit)
    {
        if (nNewQty > 0 && dUPrice > 0)
        {
            switch (sUnit.ToUpper())
            {
                case "PER_PIECE":
                case "EA":
                case "EACH":
                    {
                        return decimal.Round(nNewQty * dUPrice, 2);
                    }
                case "M":
                    {
                        return decimal.Round(nNewQty * dUPrice / 1000, 2);
                    }
                case "FLAT_RATE":
                case "LO":
                case "LOT":
                    {
                        return decimal.Round(dUPrice, 2);
                    }
                case "PER_NAME":
                case "PER_SHEET":
                    {
                        return decimal.Round(nNewSheets * dUPrice, 2);
                    }
                case "TOTALQUANTITY":
                case "TOTALSHEETS":
                    {
                        return decimal.Round((nNewQty * dUPrice), 2) * nNewSheets;
                    }
                default:
                    {
                        int nQty = Functions.ToInt(sUnit);
                        if (nQty > 0)
                        {
                            decimal dNew = (nNewQty * dUPrice) / nQty;
                            return decimal.Round(dNew, 2);
                        }
                        break;
                    }
            }//end switch
        }
        return 0;
    }

    public XmlDocument ToXmlDocument(XDocument xDocument)
    {
        // Loads the XmlDocument from a reader over the XDocument, and the using block disposes the
        // reader once loading ends.
        var xmlDocument = new XmlDocument();
        using (var xmlReader = xDocument.CreateReader())
        {
            xmlDocument.Load(xmlReader);
        }
        return xmlDocument;
    }

    public XDocument ToXDocument(XmlDocument xmlDocument)
    {
        // MoveToContent puts the reader on the root element before XDocument.Load reads from it.
        using (var nodeReader = new XmlNodeReader(xmlDocument))
        {
            nodeReader.MoveToContent();
            return XDocument.Load(nodeReader);
        }
    }
    //Load XML document
    public XDocument LoadXDoc(string  sXmlFolder, string sXmlFile)
     {
        // Returns null when Files.FileExists reports no such file. XDocument.Load still throws on
        // malformed XML.
        var XmlFile = Path.Combine(sXmlFolder, sXmlFile);

        if (Files.FileExists(XmlFile , false))
        {
            return XDocument.Load(XmlFile);
        }
        return null;
    }

    //Send XML document
    public Boolean SendXMLDoc(XDocument xDocument, string SendToURL, Boolean bGetResponse)
    {
        // POSTs the document as text/xml with the process's default credentials. Returns true once
        // a response has been read. Any exception, including the WebException that GetResponse
        // throws for an error status, prints its message and returns false.
        try
        {
            var xmlRequest = (HttpWebRequest)WebRequest.Create(SendToURL);
            xmlRequest.Method = "POST";
            xmlRequest.ContentType = "text/xml";
            xmlRequest.Credentials = CredentialCache.DefaultCredentials;

            var sendStream = xmlRequest.GetRequestStream();
            xDocument.Save(sendStream);
            sendStream.Close();

            var httpResponse = (HttpWebResponse)xmlRequest.GetResponse();
            var responseStream = httpResponse.GetResponseStream();

            var reader = new StreamReader(responseStream, Encoding.UTF8);
            var xmlResponse = reader.ReadToEnd();

            httpResponse.Close();
            responseStream.Close();

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Get table rows as xml 
    /// </summary>
    public string FormatTag(string sTag, string sData)
    {
        // sData is inserted exactly as given, so it must already be valid XML content.
        return string.Format("<{0}>{1}</{0}>\r\n",  sTag, sData );
    }

    public string NewTag(string sTag)
    {
        return string.Format("<{0}>\r\n", sTag);
    }

    public string EndTag(string sTag)
    {
        return string.Format("</{0}>\r\n", sTag);
    }

    //return lines style item1, item2, item3
    public string ToXmlList(DataTable table, string sParent1, int nParent1Col, string sParent2 = "", int nParent2Col = -1, string sTitle = "")
    {
        // Output is the declaration, a title and a rows element. Rows are grouped under sParent1
        // whenever the value in column nParent1Col changes, and each row can open an sParent2 at
        // column nParent2Col that closes at the row's end.
        string Out = XmlHead;
        Out += FormatTag("title", sTitle);
        Out += NewTag("rows");

        int nRowNum = -1;

        string sLastP1 = "";
        string sLastP2 = "";

        foreach (DataRow row in table.Rows)
        {
            // For example, with parent column 0 and rows (A,x),(A,y),(B,z), A opens one group
            // holding x and y, and the repeated A is not written again. B closes that group and
            // opens another.
            nRowNum++;
            sLastP2 = "";
            int nNum = -1;
            foreach (DataColumn column in table.Columns)
            {
                nNum++;
                string data = row[column].ToString();
                if(data != "")
                {
                    // Empty cells are skipped before this check, so an empty parent value neither
                    // opens nor closes a group.
                    if (nNum == nParent1Col)
                    {
                        if (sLastP1 == data)
                            continue;   // P1 item

                        if (sLastP1 != "")
                            Out += EndTag(sParent1); //</P1> next P1 item

                        Out += NewTag(sParent1); //<P1>  first P1 item
                        sLastP1 = data;
                        sLastP2 = "";
                    }
                    else if (nNum == nParent2Col)
                    {
                        // The default nParent2Col of -1 never matches a column, so no second-level
                        // element is written.
                        Out += NewTag(sParent2);  //<P2>  first P2 item
                        sLastP2 = data;
                    }
                    Out += FormatTag(column.ColumnName, data);
                }
            }
            //next P2 item
            if (sLastP2 != "")
                Out += EndTag(sParent2);   //</P2>
        } //next Row
        if (sLastP1 != "")
            Out += EndTag(sParent1);  //</P1> if wrote
        
        Out += EndTag("rows");
        return Out;
    }

    public string JobToXml(int nJobID, bool bWithServices, bool bShowPrices)
    {
        // Returns null for job id 0 or an unknown job. Otherwise the job, bill-to customer,
        // ship-to, buyer and item tables are written inside one job element with JobID and JobNo
        // attributes. The text is tab-indented and has no XML declaration. The first four tables
        // must belong to a DataSet, since their DataSet is what gets written.
        DataBase db = new DataBase();

        if (nJobID == 0)
            return null;

        XmlWriter writer = null;
        var dtJob = db.GetDataByID("JOB_1", nJobID, 0);
        if (dtJob.Rows.Count == 0)
            return null;

        var dtBillTo = db.GetDataByID("BILLTO_ADDRESS", Functions.GetCellI(dtJob, "CusNo", 0), 0);
        var dtShipTo = db.GetDataByID("SHIPTO_ADDRESS", Functions.GetCellI(dtJob, "ShiptoNo", 0), 0);
        var dtBuyer = db.GetDataByID("BUYER_INFO", Functions.GetCellI(dtJob, "BuyerNo", 0), 0);
        DataTable dtItems = db.GetItemsTable(nJobID, 0, 0, bWithServices, bShowPrices, true);

        var sb = new StringWriter();
        try
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.CloseOutput = false;

            writer = XmlWriter.Create(sb, settings);
            writer.WriteStartElement("job");
            writer.WriteAttributeString("JobID", Functions.GetCellT(dtJob, "JobID", 0));
            writer.WriteAttributeString("JobNo", Functions.GetCellT(dtJob, "JobNo", 0));
            dtJob.DataSet.WriteXml(writer);
            dtBillTo.DataSet.WriteXml(writer);
            dtShipTo.DataSet.WriteXml(writer);
            dtBuyer.DataSet.WriteXml(writer);
            dtItems.WriteXml(writer);
            writer.WriteEndElement();
            writer.Flush();
        }
        finally
        {
            if (writer != null)  writer.Close();
        }
        return sb.ToString();
    }

    public void TableToXML(ref XmlWriter writer, DataTable table, string sElement)
    {
        // Each row becomes one sElement holding one child per non-empty column, named after the
        // column. A column that fails to convert or write prints its message and is skipped.
        foreach (DataRow row in table.Rows)
        {
            writer.WriteStartElement(sElement);
            foreach (DataColumn column in table.Columns)
            {
                try
                {
                    var data = row[column].ToString();
                    if (data != "")
                        writer.WriteElementString(column.ColumnName, data);
                }
                catch (Exception ex)
                {
                    Console.Write(ex.Message);
                }
            }
            writer.WriteEndElement();
        }
    }
    public string ToXml(DataTable table)
    {
        // DataTable.WriteXml output is returned as a string without a declaration. Flush pushes
        // the writer's buffered text into the StringWriter before it is read.
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.OmitXmlDeclaration = true;
        StringWriter Swriter = new StringWriter() ;
        XmlWriter writer = XmlWriter.Create(Swriter, settings);
        table.WriteXml(writer);
        writer.Flush();
        return Swriter.ToString();
    }

}//DataXml
