using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;

public class ItemPrice
{
    public const double ROUNDUP = 0.99;

	DataBase db = new DataBase();

	private string PriceInfo;

	// these are created for each pass of PriceIt()
	private int m_nPaperID, m_nPressID, m_nPressSerNo;
	private int m_nDocType, m_nPriceLevel, m_nRoundPrice;
	private int m_nItemQty, m_nItemSheets;

	private int m_nPlates, m_nDummyPlates;
	private int m_nSheetsSet, m_nPagesSet;
	private int m_nStdSzSheets, m_nRunSzSheets, m_nFinSzSheets, m_nRunSzNoWaste;

	private double m_dPapCaliper, m_dPapSetup, m_dPapSpeed;
	private int m_nCov, m_nReg, m_nBleed, m_nPrintAs;

	private int m_nImpressions, m_nPasses, m_nRunLength;
	private int m_nSidesColumn, m_nColorHead, m_nWash, m_nMix;
	private bool m_bUsePapStds;
	private int m_nUseWasteBy;
	private bool m_b2Sides;
	private int m_nSides;
	private bool m_bDigital;
	private double m_dPapDifSetup;
	private int m_nPapDifPercent;
	private double m_dUseSetWaste, m_dUseRunWaste;
	private int m_nFinSetWaste;
	private double m_dFinWPercent;

	private float m_fWidth, m_fHeight;
	private bool m_bPriceLocked;
	private int m_nWasSavedAs;
	private decimal m_cDefCost, m_cDefPrice;
	private int m_nPriceTableID;
	private int m_nMediumID, m_nPrinterID;
	private int m_nUps, m_nTotWidth, m_nTotHeight, m_nTotArea, m_nPrintArea;

	private DataTable m_MarkupTbl, m_WasteTbl;
	private DataTable m_SerDiffTbl;
	private int[,] m_PapDiff, m_JobDiff, m_SpeedTbl;
	private int m_nSumRow;
	private int m_nLimitRow;
	private int[] m_SetTbl, m_RunTbl;
	private int[,] m_PriceTbl;

	private DataSets.ServicesDataTable SerTable;
	private ArrayList ItmSerList;


	// Get Job Price Lists
	// =============================

	// Called from JobView.aspx to calculate quantity prices
	public DataSet GetPriceList(string sJobType, string sJobItemNo,
			string sQuantity, string sSheets = "0")
	{
		// use the first quantity
		string[] sQtys = Functions.Split(sQuantity, ",");
		// Only the first listed quantity selects the rows; the others are priced by break below.
		int nQty = Functions.ToInt(sQtys[0]);
		int nSheets = Functions.ToInt(sSheets);

		// initialize output data set
		DataSet rds = new DataSet(sJobType + "_Item_" + sJobItemNo);
		DataTable rdt = new DataTable("PriceRow");
		rds.Tables.Add(rdt);
		rdt.Columns.Add("Quantity", Type.GetType("System.Int32"));
		rdt.Columns.Add("Price", Type.GetType("System.Decimal"));
		rdt.Columns.Add("Each", Type.GetType("System.Decimal"));
		rdt.Columns.Add("ItemNo", Type.GetType("System.Byte"));
		rdt.Columns.Add("Description", Type.GetType("System.String"));

		// can we have quantity price breaks?
		bool bOkBreaks = true;

		int nJobType = db.JobTypeNo(sJobType);
		DataTable pdt = db.GetItemsByJobNo(sJobItemNo, nQty, nJobType, ref bOkBreaks, nSheets);
		if(pdt.Rows.Count == 0)
		{
			AddPriceRow(rdt, nQty, 0, 0, sJobItemNo);
			return rds;
		}

		byte itm_ItemNo = 0;
		int itm_ChargeQty = 0;
		int itm_StartChargeQty = 0;
		string itm_Desc = "";
		string itm_FullDesc = "";
		byte prev_ItemNo = 0;
		byte itm_SubNo = 0;
		decimal itm_Cost = 0, itm_SubCost = 0;

		DataRow row = pdt.Rows[0];

		// Without breaks, or with no quantity, saved prices are listed: plain items one row each,
		// subitems summed under the line item's first description part and charge quantity.
		if(!bOkBreaks || sQuantity == "")
		{
			// accumulate prices for all items with one price
			for(int i=0; i<pdt.Rows.Count; i++)
			{
				row = pdt.Rows[i];
				itm_ItemNo = (byte)row["ItemNo"];
				itm_SubNo = (byte)row["SubNo"];
				itm_Cost = (decimal)row["Price"];
				itm_ChargeQty = (int)row["ChargeQty"];
				itm_Desc = row["Description"].ToString();

				// add previous line item
				if(itm_SubCost > 0)
				{
					// A sub total is written when a new item starts or a plain line item follows.
					if(itm_SubNo == 0 || prev_ItemNo != itm_ItemNo)
					{
						AddPriceRow(rdt, itm_StartChargeQty, itm_SubCost, prev_ItemNo, itm_FullDesc);
						itm_SubCost = 0;
					}
				}

				// add individual service
				if(itm_SubNo == 0)
					AddPriceRow(rdt, itm_ChargeQty, itm_Cost, itm_ItemNo, itm_Desc);
				else
					itm_SubCost += itm_Cost;

				// first item in composite is the line item
				if(itm_SubNo <= 1)
				{
					string[] aDesc = Functions.Split(itm_Desc, "|");
					itm_StartChargeQty = itm_ChargeQty;
					itm_FullDesc = aDesc[0];
				}
				prev_ItemNo = itm_ItemNo;
			}

			if(itm_SubCost > 0)
				AddPriceRow(rdt, itm_StartChargeQty, itm_SubCost, prev_ItemNo, itm_FullDesc);
		}
		else if(sQuantity == "0")
		{
			// almost unused, for building a quantiy pricing table
			for(int i=0; i<pdt.Rows.Count; i++)
			{
				row = pdt.Rows[i];
				AddPriceRow(rdt, (int)row["ChargeQty"], (decimal)row["Price"],
					(byte)row["ItemNo"], row["Description"].ToString());
			}
		}
		else
		{
			// get price at each quantity break
			foreach(string sQty in sQtys)
			{
				nQty = Functions.ToInt(sQty);
				itm_Cost = 0;

				if(nQty > 0)
				{
					for(int i=0; i<pdt.Rows.Count; i++)
					{
						row = pdt.Rows[i];
						int nJobId = (int)row["JobID"];
						itm_ItemNo = (byte)row["ItemNo"];
						itm_SubNo = (byte)row["SubNo"];
						prev_ItemNo = itm_ItemNo;

						// get item price based on quantity
						if(PriceIt(nJobId, itm_ItemNo, itm_SubNo, nQty, 0, false, false, nSheets, true))
						{
							// start at line item and include sub items
							itm_Cost += this.m_cDefPrice;
						}
						else
						{
							// price not found for this quantity
							itm_Cost = 0;
							break;
						}
					}
					AddPriceRow(rdt, nQty, itm_Cost);
					// A locked price gives the same at every quantity, so one row is enough;
					// otherwise at most ten breaks.
					if(this.m_bPriceLocked || rdt.Rows.Count >= 10)
						break;
				}
			}
		}
		return rds;
	}

	public void AddPriceRow(DataTable table, int nQty, decimal dPrice,
		byte nItemNo = 0, string sDesc = "")
	{
		DataRow prow = table.NewRow();
		prow["Quantity"] = nQty;
		prow["Price"] = dPrice;
		if(nQty > 0 )
		{
			// Each is left unset when price is zero, so unpriced rows show no unit price.
			if(dPrice > 0)
				prow["Each"] = Decimal.Round(Decimal.Divide(dPrice, nQty), 4);
		}

		if(nItemNo > 0)
			prow["ItemNo"] = nItemNo;
		if(sDesc != "")
			prow["Description"] = WebPage.Encode(sDesc);

		table.Rows.Add(prow);
	}

	//***********************************
	// test and recalculate prices & costs
	//***********************************

	// API function to price everything
	public string PriceAllJobs(string sJobType)
	{
		int nJobType = db.JobTypeNo(sJobType);
		PriceInfo = string.Format("<h2>Price All {0}s</h2><br/>", sJobType);
		var sSql = string.Format(
			"SELECT JobID, JobNo FROM Jobs WHERE JobType = {0} ORDER BY JobNo",
			nJobType);
		DataTable dt = db.GetDataTable(sSql, "dataset");
		foreach(DataRow jrow in dt.Rows)
		{
			PriceInfo += string.Format("<h3>{0}</h3>", jrow["JobNo"]);
			PriceInfo += PriceOneJob((int)jrow["JobID"]);
		}
		return PriceInfo;
	}

	public string PriceOneJob(int nJobID)
	{
		var sSql = string.Format(
			"SELECT ItemNo, SubNo, Cost, CCur(0) as NewCost, CCur(0) as CostDif, "
			+"Price, CCur(0) as NewPrice, CCur(0) as PriceDif FROM Items WHERE "
			+"SerNo = 0 and JobID = {0} ORDER BY ItemNo, SubNo", nJobID);
		DataTable dt = db.GetDataTable(sSql, "dataset");

		foreach(DataRow row in dt.Rows)
		{
			PriceIt(nJobID, (byte)row["ItemNo"], (byte)row["SubNo"], 0);
			SetPriceDiff(row);
		}

		return Functions.ToHtmlTable(dt);
	}

	// "Price Job" button uses JobID
	public decimal RepriceJob(int nJobID, bool web2printOrder = false)
	{
		// Unknown jobs total 0 without touching the database.
		if(nJobID == 0 || db.GetFieldI("SELECT JobID FROM Jobs WHERE JobID="+nJobID) == 0)
			return 0m;

		if(web2printOrder)
		{
			// can't price if any items are priced
			var sSql = string.Format(
				"SELECT ItemNo, SubNo, ActualQty, ChargeQty, Mix, Regis, Out, Price "
				+"FROM Items WHERE SerNo = 0 and JobID = {0} ORDER BY ItemNo, SubNo", nJobID);
			DataTable dt = db.GetDataTable(sSql, "dataset");
			foreach(DataRow row in dt.Rows)
			{
				// Regis USE_WEB_PRICE marks an item whose saved price came from the web order; it is
				// passed back as the new price.
				int nMix = (byte)row["Mix"];
				var bUseWebPrice = ((byte)row["Regis"] == Constants.USE_WEB_PRICE);
				int nQty = (int)row["Out"];
				var cPrice = (decimal)row["Price"];
				var cWebPrice = (bUseWebPrice ? cPrice : 0m);
				PriceIt(nJobID, (byte)row["ItemNo"], (byte)row["SubNo"],
					0, cWebPrice, true);
			}
		}

		return CalculateTotal(nJobID);
	}

	public decimal CalculateTotal(int nJobID)
	{
		var sSql = string.Format("SELECT * FROM Jobs WHERE JobID={0}", nJobID);
		var conn = new System.Data.OleDb.OleDbConnection(db.GetConnectionString());
		conn.Open();
		System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(sSql, conn);
		System.Data.OleDb.OleDbDataAdapter da = new System.Data.OleDb.OleDbDataAdapter(cmd);
		new System.Data.OleDb.OleDbCommandBuilder(da);
		var jobsTable = new DataSets.JobsDataTable();
		if(da.Fill(jobsTable) == 0)
		{
			conn.Close();
			return 0;  // job not found
		}

		sSql = string.Format(
			"SELECT Count(ItemNo) FROM Items WHERE JobID = {0} and SerNo = 0", nJobID);
		int nItems = db.GetFieldI(sSql);
		// A zero-priced item makes the whole subtotal 0 below.
		int nFreebies = db.GetFieldI(sSql + " and Price = 0");

		db.RunSQL(string.Format(
			"SELECT * FROM Items WHERE JobID = {0} and SerNo = 0", nJobID), "dataset");

		DataSets.JobsRow jrow = (DataSets.JobsRow)jobsTable.Rows[0];
		jrow.Cost = 0m;
		jrow.Subtotal = 0m;
		jrow.Taxable = 0m;
		jrow.Taxable2 = 0m;
		jrow.Tax = 0m;
		jrow.Tax2 = 0m;

		if(nItems == 0)
		{
			// 0.0001 marks a job with nothing to charge apart from an empty one.
			jrow.Subtotal = Constants.NOCHARGE;  // there is something, at least one freebie
		}
		else
		{
			// The Price filter excludes the 0.0001 markers.
			string sSqlPrice = string.Format(
				"SELECT Sum(Price) FROM Items WHERE JobID = {0} and SerNo = 0 and (Price < -0.0001 OR Price > 0.0001)",
				nJobID);
			jrow.Subtotal = db.GetFieldD(sSqlPrice);
			// Replace changes every "Price" in the query, so cost is summed with the same filter
			// on Cost.
			string sSqlCost = sSqlPrice.Replace("Price", "Cost");
			jrow.Cost = db.GetFieldD(sSqlCost);
			if(nFreebies > 0)
				jrow.Subtotal = 0;
			else if(jrow.Subtotal == 0)
				jrow.Subtotal = Constants.NOCHARGE;  // there is something, all 0.0001
			else
			{
				// Bleed 0 items are taxable; discount is applied to taxable in proportion to the
				// subtotal.
				decimal cTaxable = db.GetFieldD(sSqlPrice + " and Bleed = 0");
				cTaxable += jrow.Discount * (cTaxable / jrow.Subtotal);
				decimal cTaxable2 = cTaxable;

				// check for special taxes (normalized in apply tax loop)
				decimal cTax = 0, cTax2 = 0, cStateTax = 0;
				db.CalculateTax(ref cTaxable, jrow.Shipping, 0m, jrow.TaxNo, 
					ref cTax, ref cTaxable2, ref cStateTax);

				jrow.Taxable = cTaxable;
				jrow.Taxable2 = cTaxable2;
				jrow.Tax = cTax;
				jrow.Tax2 = cStateTax;
			}
		}

		// Balance ignores marker subtotals.
		decimal cPrinting = (jrow.Subtotal > Constants.NOCHARGE ? jrow.Subtotal : 0m);
		jrow.Balance = cPrinting + jrow.Discount + jrow.Shipping + jrow.Postage
			+ jrow.Tax + jrow.Latefee + jrow.Paid;

		try
		{
			da.Update(jobsTable);
		}
		catch(Exception ex)
		{
			string sErr = ex.Message;
		}

		conn.Close();
		return jrow.Subtotal;
	}

	// put old and new cost/price together for an item/subitem row
	public void SetPriceDiff(DataRow row)
	{
		row["NewCost"] = m_cDefCost.ToString();
		row["NewPrice"] = m_cDefPrice.ToString();
		decimal d;
		d = m_cDefCost - (decimal)row["Cost"];
		row["CostDif"] = d.ToString();
		d = m_cDefPrice - (decimal)row["Price"];
		row["PriceDif"] = d.ToString();
	}

	//***********************************
	// Get the defualt line item price
	//***********************************
	public decimal GetItemPrice(int nItemID, int nNewQty, bool overrideLock = false)
	{
		// get the line item and subitems for the possibly new quantity
		DataTable dt = db.GetItemTable(nItemID, true, false, true, true);
		decimal cReturnPrice = 0;
		if(dt != null)
		{
			for(int i=0; i<dt.Rows.Count; i++)
			{
				DataRow row = dt.Rows[i];
				int nJobId = (int)row["JobID"];
				int nItemNo = (byte)row["ItemNo"];
				int nSubNo = (byte)row["SubNo"];

				// get item price based on quantity
				if(PriceIt(nJobId, nItemNo, nSubNo, nNewQty, 0, false, overrideLock))
				{
					// start at line item and include sub items
					cReturnPrice += m_cDefPrice;
				}
				else
				{
					// price not found for this quantity
					cReturnPrice = 0;
					break;
				}
			}
		}
		return cReturnPrice;
	}


	//***********************************
	// Compare the cost and price
	//***********************************
	public void CompareCostPrice(int nJobID, int nItemNo, int nSubNo, int nNewQty)
	{
		// get price details and comoare
		PriceIt(nJobID, nItemNo, nSubNo, nNewQty);
		var sSql = string.Format(
			"SELECT IIF(Items.SerNo=0, Items.Description, ServiceCategories.CatName & ': ' & "
			+"Services.Name) as [Service], Items.ActualTime, Items.ChargeTime, Items.TimeCost, "
			+"Items.ActualQty, Items.ChargeQty, Items.MatCost, Items.Cost, CCur(0) as NewCost, "
			+"CCur(0) as CostDif, Items.Price, CCur(0) as NewPrice, CCur(0) as PriceDif, "
			+"ServiceCategories.CatNo as [CatNo_HIDE], Items.SerNo as [SerNo_HIDE], "
			+"Items.ItemID as [ItemID_HIDE] "
			+"FROM ServiceCategories INNER JOIN (Items INNER JOIN Services ON Items.SerNo = "
			+"Services.SerNo) ON ServiceCategories.CatNo = Services.CatNo WHERE "
			+"Items.JobID = {0} AND Items.ItemNo = {1} AND Items.SubNo = {2} AND Items.SerNo > -1 "
			+"ORDER BY Items.SortNo, ServiceCategories.SortNo, Services.SortNo, Services.Name",
			nJobID, nItemNo, nSubNo);
		DataTable dt = db.GetDataTable(sSql, "dataset");

		// overlay recalculated values on DataTable
		foreach(DataRow row in dt.Rows)
		{
			if((int)row["SerNo_HIDE"] == 0)
			{
				SetPriceDiff(row);
				continue;
			}

			// find the recalculated service
			foreach(ItmSerRow isrow in this.ItmSerList)
			{
				if(isrow.itm.ItemID == (int)row["ItemID_HIDE"])
				{
					// calculate the differences
					row["NewCost"] = isrow.itm.Cost.ToString();
					row["NewPrice"] = isrow.itm.Price.ToString();
					row["CostDif"] = (isrow.itm.Cost - (decimal)row["Cost"]).ToString();
					row["PriceDif"] = (isrow.itm.Price - (decimal)row["Price"]).ToString();
				}
			}
		}

		PriceInfo += Functions.ToHtmlTable(dt);
	}


	//**************************
	// Price an item/subitem
	//**************************
	public bool PriceIt(int nJobID, int nItemNo, int nSubNo,
		int nNewQty = 0, decimal cNewPrice = 0, bool bSaveResult = false,
		bool overideLock = false, int nNewSheets = 0, bool bPriceList = false)
	{
		InitItemPricingMembers();

		// get rows from Items where JobID = job, ItemNo = item, SubNo = subitem
		var itemTable = new DataSets.ItemsDataTable();
		var conn = new System.Data.OleDb.OleDbConnection(db.GetConnectionString());
		conn.Open();
		var sSql = string.Format(
			"SELECT * FROM Items WHERE JobID={0} and ItemNo={1} and SubNo={2} and SerNo > -1 "
			+"ORDER BY ItemNo, SubNo, SerNo, SortNo", nJobID, nItemNo, nSubNo);
		System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand(sSql, conn);
		System.Data.OleDb.OleDbDataAdapter da = new System.Data.OleDb.OleDbDataAdapter(cmd);
		var daServices = new System.Data.OleDb.OleDbDataAdapter();
		new System.Data.OleDb.OleDbCommandBuilder(da);
		if(da.Fill(itemTable) == 0)
		{
			conn.Close();
			return false;  // no rows found
		}

		string sRunSz = "";
		int nPapCatNo = 0;
		int nSetUpFor0 = 0;

		int nJobType = db.GetJobType(nJobID);

		// collect data from Items into object variables
		foreach(DataSets.ItemsRow itm in itemTable.Rows)
		{
			int nSerNo = itm.SerNo;

			// save quantities from line item
			if(nSerNo == 0)
			{
				int nSheets = itm.Sheets;
				// In price lists for job type 2, Covrg 2 takes the requested sheets and 3 the
				// total sheets of the other subitems.
				if(bPriceList && nJobType == Constants.TEMPLATE)
				{
					if(itm.Covrg == 2)
					{
						// set sheets to new value
						nSheets = nNewSheets;
					}
					else if(itm.Covrg == 3)
					{
						// set sheets to total sheets for all line item sub items
						ItemPrice ip = new ItemPrice();
						int nTotalSheets = ip.GetTotalItemSheets(nJobID, nItemNo, nSubNo, nNewSheets);
						nSheets = (nTotalSheets == 0 ? nSheets : nTotalSheets);
					}
				}
				// Quantity and sheets are floored at 1 to keep later divisions valid.
				this.m_nItemQty = Math.Max(1, itm.ChargeQty);
				this.m_nItemSheets = Math.Max(1, nSheets);
				this.m_nPriceLevel = itm.Side2;
				this.m_nPriceTableID = itm.Out;

				this.m_nDocType = itm.Opt1;
				this.m_nRoundPrice = itm.Opt2;
				this.m_fWidth = itm.Width;
				this.m_fHeight = itm.Height;
				this.m_bPriceLocked = (itm.Mix > 0);
				this.m_nWasSavedAs = itm.Regis;

				// Locked line items priced without a table return saved cost and price unless the
				// lock is overridden.
				if(itm.Cost > 0 && itm.Price > 0 && this.m_nPriceTableID == 0)
				{
					if(this.m_bPriceLocked && !overideLock)
                    {
						this.m_cDefCost = itm.Cost;
						this.m_cDefPrice = itm.Price;
						conn.Close();
						return true;
                    }
				}

				continue;
			}

			// get the service record
			sSql = string.Format("SELECT * FROM Services WHERE SerNo={0}", nSerNo);
			daServices.SelectCommand = new System.Data.OleDb.OleDbCommand(sSql, conn);
			// Services fill a shared table across the loop so Find works by SerNo.
			if(daServices.Fill(this.SerTable) == 0)
			{
				this.PriceInfo += " - Not found: " + sSql;
				conn.Close();
				return false;  // bad service reference
			}
			DataSets.ServicesRow ser = (DataSets.ServicesRow)SerTable.Rows.Find(nSerNo);
			ItmSerRow isrow = AddItemSerRow(itm, ser);

			if(IsPAPER(ser.CatNo))
			{
				this.m_nPaperID = itm.ItemID;
				this.m_nCov = itm.Covrg;
				this.m_nReg = itm.Regis;
				this.m_nBleed = itm.Bleed;
				this.m_nPrintAs = itm.PrtAs;
				if(itm.Side1 > 0 && itm.Side2 > 0)
					this.m_b2Sides = true;

				nPapCatNo = ser.CatNo;
				this.m_dPapSetup = ser.SetTime;
				this.m_dPapSpeed = ser.ImpHour;
				isrow.ParsePaperNote();
				sRunSz = isrow.m_sRunSz;
			}
			else if(IsWIDE_MEDIUM(ser.CatNo))
			{
				this.m_nMediumID = itm.ItemID;
				this.m_nUps = itm.Up;
				this.m_nCov = itm.Covrg;
				this.m_nReg = itm.Regis;
				this.m_nBleed = itm.Bleed;
				if(itm.Side1 > 1)  // saved sides
					this.m_b2Sides = true;
			}
			else if(IsPRINT(ser.CatNo))
			{
				this.m_nPressID = itm.ItemID;
				this.m_nPressSerNo = itm.SerNo;
				this.m_nWash = itm.Wash;
				this.m_nMix = itm.Mix;

				// a multi-copy set is stored in Colors
				this.m_nColorHead = ser.Colors;

				this.m_nUseWasteBy = ser.WasteBy;
				this.m_dUseSetWaste = ser.SetTime;
				this.m_dUseRunWaste = ser.ImpHour;

				this.m_bUsePapStds = (ser.TimeBy == (int)TimeBy.UsePaperStandards);
				this.m_bDigital = IsDIGIT(ser.CatNo);

				// plate set up time from the service charges
				if(!this.m_bUsePapStds)
				{
					// Scan five charge groups for the plate-type group; its minutes become plate
					// set-up.
					int nCharges = SerTable.Columns["SetFor1"].Ordinal;
					for(int i=0; i<5; i++)
					{
						if((int)ser[nCharges] == (int)SetBy.SetPlate)
						{
							nSetUpFor0 = (int)ser[nCharges+1];
							break;
						}
						nCharges += 4;
					}
				}
			}
			else if(IsWIDE_PRINTER(ser.CatNo))
			{
				this.m_nPrinterID = itm.ItemID;
			}
			else
			{
				if(IsPlate(ser.CatNo))
				{
					this.m_nPlates += itm.Out;
					// Plates whose service has no QtyBy count as dummy plates.
					this.m_nDummyPlates += (ser.QtyBy > 0 ? 0 : itm.Out);
				}
				if(ser.WasteBy > 0)
				{
					this.m_nFinSetWaste += (int)ser.SetTime;
					this.m_dFinWPercent += ser.ImpHour;
				}
			}
		}  // for each

		// get look up tables
		this.m_MarkupTbl = db.GetDataTable(
			"SELECT Markup1, Markup2, Markup3, Markup4, Markup5, Markup6, Markup7, Markup8, Markup9 FROM MarkupTable ORDER BY [No]", "dataset");

		// for paper work
		if(this.m_nPaperID > 0)
		{
			// Without paper standards the paper set-up comes from the press charge whose quantity
			// type is 2 (plates), its time stored in hundredths.
			if(!this.m_bUsePapStds)
				this.m_dPapSetup = 0.01 * nSetUpFor0;
			this.m_WasteTbl = db.GetDataTable(
				"SELECT Setup, Waste1, Waste2, Waste3, Waste4, Waste5, Waste6, Waste7  FROM WasteTable ORDER BY [Level]", "dataset");
			OpenDiffTable(m_nPressSerNo, nPapCatNo, sRunSz);
			// WasteTable row 20 holds finishing caps: column 0 fixed sheets, column 1 a percent
			// times 100; 0 means no cap.
			int nFinSetLimit = (int)m_WasteTbl.Rows[20][0];
			double dFinWLimit = (int)m_WasteTbl.Rows[20][1] * 0.01;
			if(nFinSetLimit > 0 && m_nFinSetWaste > nFinSetLimit)
				this.m_nFinSetWaste = nFinSetLimit;
			if(dFinWLimit > 0.0 && m_dFinWPercent > dFinWLimit)
				this.m_dFinWPercent = dFinWLimit;
		}

		// update item quantity for a new quantity break
		if(nNewQty > 0)
			this.m_nItemQty = nNewQty;

		CalcPaperQty();
		CalcPressQty(GetItemSerRow(m_nPressID));

		bool bPriced = true;
		foreach(ItmSerRow isrow in this.ItmSerList)
		{
			PriceService(isrow);

			// all services must be priced
			if(isrow.itm.Price == 0)
			{
				bPriced = false;
				this.PriceInfo += " - could not price " + isrow.ser.Name;
			}

			// calculate price on complete cost
			if(isrow.itm.Cost != Constants.NOCHARGE) this.m_cDefCost += isrow.itm.Cost;
			if(isrow.itm.Price != Constants.NOCHARGE) this.m_cDefPrice += isrow.itm.Price;
		}

		// set costs and prices back to unpriced or error
		if(!bPriced)
		{
			this.m_cDefCost = 0;
			this.m_cDefPrice = 0;
			conn.Close();
			return false;
		}
		if(this.m_cDefCost == 0)
			this.m_cDefCost = Constants.NOCHARGE;
		if(this.m_cDefPrice == 0)
			this.m_cDefPrice = Constants.NOCHARGE;

		// check for rounded price
		if(this.m_cDefPrice > Constants.NOCHARGE && this.m_nRoundPrice > 0)
		{
			DataTable roundPriceTable = db.GetDataTable(
				"SELECT AlertText FROM CustomerAlerts WHERE CusNo = 0 AND AlertType = 254"
				, "dataset");

			// Rounding needs two alert rows: thresholds and increments in cents; the increment of
			// the last threshold at or below the price applies.
			if(roundPriceTable.Rows.Count == 2)
			{
				string[] thresholdStrings = Functions.Split(
					roundPriceTable.Rows[0][0].ToString(), ",", false);
				string[] incrementStrings = Functions.Split(
					roundPriceTable.Rows[1][0].ToString(), ",", false);
				long nPrice = (long)((double)m_cDefPrice * 100d);
				int increment = 0;
				if(thresholdStrings.GetLength(0) == incrementStrings.GetLength(0))
				{
					for(int i=0; i<thresholdStrings.GetLength(0); i++)
					{
						int threshold = Functions.ToInt(thresholdStrings[i]);
						int newIncrement = Functions.ToInt(incrementStrings[i]);
						if(threshold > nPrice)
							break;
						if(threshold > 0 && newIncrement > 0)
							increment = newIncrement;
					}
				}
				if(increment > 0)
				{
					// Adding 0.9999 rounds segments up: 1234 cents in 25-cent steps gives 50
					// segments, 12.50.
					long segs = (long)((double)nPrice / (double)increment + 0.9999);
					decimal newPrice = (decimal) ((double) increment * segs * 0.01);
					SetItemPrice(newPrice);  // rounds up to the next segment
				}
			}
		}

		// save totals for heat and proof subitems
		decimal cRevPrice = m_cDefPrice;

		// distribute new price for when there is a price table
		bool bTablePriced = (this.m_nPriceLevel == (int)PriceLevels.PL_USE_TABLE && this.m_nPriceTableID != 0);
		if(bTablePriced)
		{
			foreach(DataSets.ItemsRow item in itemTable.Rows)
			{
				// check for line item
				if(item.SerNo == 0)
				{
					ItmSerRow rowTable = new ItmSerRow();
					rowTable.itm = item;
					cNewPrice = DoPriceTable(rowTable);
				}
			}
		}

		SetItemPrice(cNewPrice);

		// set Items values
		foreach(DataSets.ItemsRow item in itemTable.Rows)
		{
			if(item.SerNo == 0)
			{
				if(cRevPrice == this.m_cDefPrice)
					item.Regis = 10;		// as indicated
				else if(cRevPrice < item.Price)
					item.Regis = 11;		// set
				else
					item.Regis = 12;		// manual

				item.ChargeQty = this.m_nItemQty;

				item.Cost = this.m_cDefCost;
				item.Price = this.m_cDefPrice;
				continue;
			}

			// copy data arrays in ItmSerRow to Item rows
			ItmSerRow isrow = GetItemSerRow(item.ItemID);
			// Service rows take back every value computed on their copies.
			item.ItemArray = isrow.itm.ItemArray;
		}

		if(bSaveResult)
		{
			try { da.Update(itemTable); }
			catch (Exception ex)
			{
				string sErr = ex.ToString();
				conn.Close();
				return false;
			}
		}

		conn.Close();
		return true;
	}

	// fetch the total item (Ser_0) sheets from the database - not necessary for editing
	public int GetTotalItemSheets(int nJobID, int nItemNo, int nSubNo, int nNewSheets = 0)
	{
		// get rows from Items where JobID = job, ItemNo = item, SubNo = subitem
		DataSets.ItemsDataTable itemTable = new DataSets.ItemsDataTable();
		System.Data.OleDb.OleDbConnection conn =
			new System.Data.OleDb.OleDbConnection(db.GetConnectionString());
		conn.Open();
		string sSqlItem = string.Format("SELECT * FROM Items WHERE JobID={0} and SerNo=0",
		nJobID);
		System.Data.OleDb.OleDbCommand cmdItem = new System.Data.OleDb.OleDbCommand(sSqlItem, conn);
		System.Data.OleDb.OleDbDataAdapter daItem = new System.Data.OleDb.OleDbDataAdapter(cmdItem);
		System.Data.OleDb.OleDbDataAdapter daServices = new System.Data.OleDb.OleDbDataAdapter();
		new System.Data.OleDb.OleDbCommandBuilder(daItem);

		int nTotalSheets = 0;
		int nSubitems = 0;

		if (daItem.Fill(itemTable) == 0)
		{
			conn.Close();
			return 0;  // no rows found
		}

		// collect total sheets from each Item row
		int nItemNum;
		foreach (DataSets.ItemsRow itm in itemTable.Rows)
		{
			nItemNum = itm.SerNo;

			//skips if subitem is not found and adds all other items into nTotalSheets
			if (nItemNum == 0 && itm.ItemNo == nItemNo && itm.SubNo != nSubNo)
			{
				nTotalSheets += itm.Sheets;
				nSubitems++;
			}
		}

		//if subitem is not found yet setup for pricing it is set to new sheets value (subitem is visible)
		if (nSubitems == 0)
		{
			nTotalSheets = nNewSheets;
		}

		conn.Close();
		return nTotalSheets;
	}

	//**************************
	// private item pricing routines
	//**************************

	private void CalcPaperQty()
	{
		// Totals are summed over every paper service in the list; the block after the loop
		// supplies a base of item sheets when there is none.
		m_nSheetsSet = m_nPagesSet = 0;
		m_nStdSzSheets = m_nRunSzSheets = m_nFinSzSheets = m_nRunSzNoWaste = 0;
		m_nImpressions = m_nPasses = 0;
		m_dPapDifSetup = 0.0; m_nPapDifPercent = 0; m_dPapCaliper = 0.0;

		int nPapers = 0;
		foreach(ItmSerRow isrow in ItmSerList)
		{
			if(!IsPAPER(isrow.ser.CatNo))
				continue;
			nPapers++;

			DataSets.ItemsRow itm = isrow.itm;
			DataSets.ServicesRow ser = isrow.ser;
			int nItemSheets = this.m_nItemSheets;
			int nPages = itm.Pages;
			// With several papers each uses its own Data1 plate count less an even share of dummy
			// plates; a single paper uses all real plates; never below 1.
			int nPlates = Math.Max(1, (nPapers > 1 ? (itm.Data1 - (m_nDummyPlates / nPapers)) : (m_nPlates - m_nDummyPlates)));
			int nConvert = Math.Max(1, itm.Out);
			int nUnitSheets = Math.Max(1, itm.Up);
			int nParts = Math.Max(1, ser.Multiply);
			byte nSide1 = itm.Side1, nSide2 = itm.Side2;
			// reversed sides for impressions and gutter waste are correct

			if(nSide1 < nSide2)
				swap(ref nSide1, ref nSide2);
			m_nSides = Math.Max(m_nSides, GetSidesPrinted(nSide1, nSide2));
			int nSidesNdx = GetSidesNdx(nSide1, nSide2);
			m_nSidesColumn = Math.Max(nSidesNdx, m_nSidesColumn);

			double dCaliper = GetCaliper(ser, (itm.IsNoteNull() ? "" : itm.Note));
			int nPasses = GetPasses(nSide1, nSide2);
			int nRunLength = GetRunLength(nParts, nUnitSheets, nItemSheets);

			m_nRunLength = Math.Max(nRunLength, m_nRunLength);
			m_nSheetsSet		+= nItemSheets;
			m_nPagesSet		+= nPages;
			m_nPasses			+= nPasses;
			m_dPapCaliper		+= dCaliper * nItemSheets;

			// Finished sheets equal item quantity times sheets per set times parts, before ups and
			// waste.
			int nSheets = m_nItemQty * nItemSheets * nParts;

			// account for imposing with units
			int nSheetsOut = 0;
			// imposings with units where sheets are turned on the diagonal
			if(m_nPrintAs > 1 && nUnitSheets > 1)
			{
				int nUnits = (nItemSheets / nUnitSheets);
				int nUnitsRemain = (nItemSheets % nUnitSheets);
				double dUnitsOut = nUnits;

				// stack and clamshell go down the sheet
				if(m_nPrintAs < 5)
				{
					// round up to next unit sheet
					dUnitsOut = (double) nItemSheets / (double)((nUnitSheets/2)*2);
				}
				else if(m_nPrintAs == 5)
				{
					if(nUnitsRemain > 0)
						dUnitsOut += 1.0f/(nUnitSheets/nUnitsRemain);	// add as fraction
				}
				else if(nUnitsRemain > 0)
				{
					if(nUnitSheets/2 < nUnitsRemain)
					{
						nUnitsRemain %= (nUnitSheets / 2);  // reduce to remaining
						dUnitsOut += 0.5;
					}
					if(nUnitsRemain > 0)
						dUnitsOut += (0.5/(nUnitSheets/2/nUnitsRemain));	// add as fraction
					else
						dUnitsOut += 0.5;
				}

				// round up any partial sheet
				nSheetsOut = (int)(ROUNDUP + (this.m_nItemQty * nParts * dUnitsOut));
			}
			// normal imposings down the sheet
			else if(this.m_nPrintAs == 1)
			{
				// original sheets
				double dSheets = (double)this.m_nItemQty / nUnitSheets;

				// round up to next unit sheet
				nSheetsOut = (int)(ROUNDUP + dSheets) * nItemSheets;
			}
			else if(nUnitSheets > 1)
			{
				// down the sheet, round up last sheet and divide with ups
				nSheetsOut = (int)(ROUNDUP + (double)nSheets/nUnitSheets);
			}
			else
			{
				nSheetsOut = nSheets;  // down the sheet, ups = 1
			}

			// need some kind of sensible default
			isrow.m_nSerQty = (int)(ROUNDUP + ((double)nSheetsOut/nConvert));

			// set variable for mutiple paper services
			this.m_nRunSzNoWaste	+= nSheetsOut;

			// make-ready depends on where we get press or paper default
			int nWasteBy = (this.m_nUseWasteBy == 251 ?					// use press waste
				ser.WasteBy : this.m_nUseWasteBy);

			int nPrevWaste = 0;
			int nFinWaste = 0;
				// add percentage and fixed waste to sheets in run size
			itm.Data2 = 0;

			// paper waste is only added when there is a press
			if (m_nPressID>0)                                        
			{
				nPrevWaste = CalcPaperWaste(nWasteBy, nSheetsOut, nConvert,
					nRunLength, nPasses, nPlates, ser.WasteBy);
	
				nSheetsOut += nPrevWaste;
			}
			// Finishing waste -- don't let the auto waste happen unless 
			// there is an explicit waste amount.
			if (nWasteBy > 0 ||						// use waste
				(this.m_nPressID == 0 && ser.WasteBy > 0)) 	// for auto-waste
			{
				if(this.m_nFinSetWaste > 0 || this.m_dFinWPercent > 0)
				{
					// Finishing waste is fixed sheets per part plus a percent of finished sheets,
					// divided by ups and rounded up; it is saved in Data2 for the other services.
					nFinWaste = (int)(ROUNDUP + (
						(this.m_nFinSetWaste * nParts)
						+ ((0.01 * this.m_dFinWPercent) * nSheets))
						/ nUnitSheets);
					nSheetsOut += nFinWaste;
					itm.Data2 = nFinWaste;  // save rounded waste to pass to other pricing
				}
			}

			// impressions for running time
			int nImpressions;
			// ColorHead 18 scales impressions by pages over sheets per set, 19 counts finished
			// sheets without waste, otherwise run sheets times passes.
			switch(this.m_nColorHead)
			{
			case 18:
				nImpressions = (int)(ROUNDUP+(nSheetsOut*((double)nPages/nItemSheets)));
				break;
			case 19:
				nImpressions = nSheets * nPasses;
				break;
			default:
				nImpressions = nSheetsOut * nPasses;
				break;
			}

			this.m_nRunSzSheets		+= nSheetsOut;
			this.m_nFinSzSheets		+= nSheets;
			this.m_nImpressions     += nImpressions;
			isrow.m_nRunQty = nSheetsOut;
			// Service quantity is run sheets converted by Out and rounded up to the Round lot
			// size.
			isrow.m_nSerQty = RoundQty((int)(ROUNDUP + ((double)nSheetsOut/nConvert)), ser.Round);
			this.m_nStdSzSheets += isrow.m_nSerQty;
		}

		// need a base with zero spoilage
		if(nPapers == 0 || !(m_nSheetsSet > 0))
		{
			// nothing or no paper services, default is our item quantity
			this.m_nSheetsSet = this.m_nItemSheets;
			this.m_nPagesSet = this.m_nSheetsSet;
			this.m_nFinSzSheets = this.m_nSheetsSet * this.m_nItemQty;
			this.m_nImpressions = this.m_nStdSzSheets = this.m_nRunSzSheets
				= this.m_nRunSzNoWaste = this.m_nFinSzSheets;
			this.m_nRunLength = m_nItemQty;
			this.m_nPasses = 1;

			if(m_nUps > 1)
			{
				// don't divide with remainder for plate each
				this.m_nImpressions = this.m_nStdSzSheets = this.m_nRunSzSheets
					= this.m_nRunSzNoWaste = (int)(ROUNDUP + ((double)this.m_nFinSzSheets/m_nUps));
			}
		}
		else
		{
			// Caliper was summed weighted by sheets per set, so this makes it the weighted
			// average; the diff percent is averaged over papers.
			this.m_dPapCaliper /= m_nSheetsSet;
			this.m_nPapDifPercent /= nPapers;
		}

		if(m_nMediumID > 0)
		{
			var isrow = GetItemSerRow(m_nMediumID);
			GetMatSizeQty(24, isrow);  // get print area in sq ft
		}
		else if(m_nPrinterID > 0)
		{
			// Without a medium, printer totals are run sheets times item width, height and area.
			this.m_nTotWidth = (int)(ROUNDUP + m_nRunSzSheets*this.m_fWidth);
			this.m_nTotHeight = (int)(ROUNDUP + m_nRunSzSheets*this.m_fHeight);
			this.m_nPrintArea = (int)(ROUNDUP + m_nRunSzSheets*this.m_fWidth
				*this.m_fHeight);
		}
	}

	private int CalcPaperWaste(int nWasteBy, int nRunQty, int nPapOut,
		int nRunLength, int nPasses, int nPlates, int nPapDiffRow)
	{
		int nSheetsAdded = 0;
		int nImpressions = 0;
		// Waste is zero whenever run length or passes is zero.
		int nTotalLength = nRunLength * nPasses;

		// nWasteBy = 0 is no waste added for make ready
		if(nTotalLength > 0)
		{
			// let first record apply if no waste needed
			if(nPapDiffRow > 19 || (this.m_nUseWasteBy == 251
				&& (nPapDiffRow == 250 || nPapDiffRow == 0)))
			{
				nPapDiffRow = 1;
			}

			double dPlused = 0.01 * (double)m_PapDiff[nPapDiffRow, 1];
			double dSetuph = (double)nPlates * dPlused;
			this.m_dPapDifSetup += dSetuph;
			this.m_nPapDifPercent += m_PapDiff[nPapDiffRow, 2];

			// quadratic formula y = ax^2 + bx + c
			if(nWasteBy == 250)
			{
				double nQuadx0 = this.m_dPapSetup +
					0.01 * (this.m_PapDiff[nPapDiffRow, 1] + this.m_JobDiff[m_nSumRow, 1]);
				double nQuady0 = nQuadx0 + ((0.3 * (this.m_nCov + 1))
					+ (0.3 * (this.m_nReg + 1)))* Math.Pow(nTotalLength, 0.67);

				// at least 4% per feed
				double dWasteper = Math.Max(0.04, (nQuady0 / nRunLength));
				nImpressions = (int)(ROUNDUP + (nRunQty * dWasteper));
			}

			// separate press and pub waste settings
			else if(nWasteBy == 252)
			{
				nSheetsAdded = (int)(ROUNDUP + (this.m_dUseSetWaste * nPlates));
				nImpressions = (int)(ROUNDUP + (this.m_dUseRunWaste*0.01*nRunQty));
			}

			// use tables paper, publication, press types
			else if(nWasteBy > 0 && nWasteBy < this.m_WasteTbl.Rows.Count)
			{
				int nPrI = nTotalLength;
				int nClmnCount = m_WasteTbl.Columns.Count;
				int nX1 = 0, nY1 = 0, nX2 = 0, nY2 = 0, nLevel;

				// let table clamp on either side
				for(int i=1; i<nClmnCount; i++)
				{
					nLevel = (int) this.m_WasteTbl.Rows[nWasteBy][i];
					if(nLevel > 0)
					{
						int nX = (int) this.m_WasteTbl.Rows[0][i];
						if(nX <= nPrI)
						{
							nX1 = nX;
							nY1 = nLevel;
						}
						if(nX >= nPrI)
						{
							nX2 = nX;
							nY2 = nLevel;
							break;
						}
					}
				}

				// waste and dif value as integers on 0 - 100 scale
				nSheetsAdded = (int)this.m_WasteTbl.Rows[nWasteBy][0]	// set up first
					+ m_PapDiff[nPapDiffRow, 3] + m_JobDiff[m_nSumRow, 3];
				nSheetsAdded = (int)(ROUNDUP + nSheetsAdded*nPlates);

				// interpolate percentage on paper type and waste table
				double nWPerTot = 0.01 * Interpolate(nPrI
					, nX1, nX2, nY1, nY2);

				// add paper and job diff table percentages
				double nWPer = 0.01 * (nWPerTot + m_JobDiff[m_nSumRow, 4]
					+ m_PapDiff[nPapDiffRow, 4]);

				// make ready on total quantity (could have multiple paper services)
				nImpressions = (int)(ROUNDUP + (nWPer * nRunQty * nPasses));
			}
		}

		return nSheetsAdded + nImpressions;
	}


	private void CalcPressQty(ItmSerRow row)
	{
		// catch DIGI for non-existing press
		if(row != null)
		{
			// Press quantity follows its QtyBy; its set minutes are stored in Up and total
			// impressions in Out for saving.
			row.m_nSerQty = RoundQty(GetQtyBy(row.ser.QtyBy, row), row.ser.Round);
			row.itm.Up = row.m_nSetTime;
			row.itm.Out = m_nImpressions;
		}
	}


	private void CalcSerQty(ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;

		// initial quantity based on Services.QtyBy
		int nQty = (IsPlate(ser.CatNo) ? itm.Out : GetQtyBy(ser.QtyBy, row));

		// 0 Not Used
		// 1 Quantity
		// 2 Pages
		// 3 Sheets
		// 4 Print Size               5 Film Size
		// 6 Cover Size               7 Text Size       8 Impressions
		// 9 Spoilage                 10 Wash: Plates;  11 Type: # Press Colors(0, 1, 2, or 4)
		// 12 Collate:                13 Not Used
		// 14 Text Up Media Width     15 Text Up Media Length
		// 16 Text Up Media Perimiter 17 Text Up Media Area
		// 18 Cover Up Media Width    19 Cover Up Media Length
		// 20 Cover Up Media Perimiter 21 Cover Up Media Area
		// 22 Not Used
		// 23 Media Ups Length        24 Media Ups Area

		int nDivide = ser.Divide;
		int nMultiply = ser.Multiply;
		string sWho = Functions.GetCellT(ser, "AskHowMany");
		int nUp = itm.Out;
		bool bGetLifts = false;				// get lifts to an integer
		int nSetVar = 0;
		int nRunVar = 0;

		//==================================
		if(sWho != "")
		{
			switch(sWho[0])
			{
			case '%':
				nQty = (int)(ROUNDUP + ((1 + 0.01 * itm.Out) * nQty));
				break;
			case '/':
				bGetLifts = true;
				if(sWho != "/") // simple signal
					nDivide = nUp;
				break;
			case '#':
				nSetVar = GetQtyBy(Functions.ToIntFromTo(sWho, 1, 2), row);
				break;
			case '=':
				nRunVar = Functions.ToIntFromTo(sWho, 1, 0);
				break;
			case '$':
			default:
				if(sWho[0] >= '1' && sWho[0] <= '9')  // in from old style, 01, 05, 95
					nMultiply = Functions.ToInt(sWho);
				else if(sWho[0] == '\\' && nDivide > 1)
					bGetLifts = true;
				else if(nUp > 0)
				{
					if(sWho.EndsWith("%"))
						nQty = (int)(ROUNDUP + 0.01*itm.Out * nQty);
					else
						nMultiply = nUp;
				}
				break;
			}
		}
		//===================================

		// quantity by paper feeds
		if(nDivide > 1)
		{
			// very light and thick paper work fix
			if(ser.LiftBy > 0 && m_dPapCaliper > 0.0)
			{
				// adjust divide up or down
				nDivide = (int)(ROUNDUP + (nDivide * 0.004 / m_dPapCaliper));
			}

			// Digital lifts also not divided by sheet count if only one at a time
			if(ser.QtyBy == 1 && !bGetLifts)
			{
				// Quantity-based lifts are per set, so the lift count is shared across sheets per
				// set; integer division may drop it to 1 and skip dividing.
				nDivide /= this.m_nSheetsSet;
			}

			if(nDivide > 1)
			{
				// existing method divides to nearest whole number
				nQty = (nQty + nDivide - 1) / nDivide;

				// paper feeds given a round up to next shingled stack
				if(ser.QtyBy >= 14 && ser.QtyBy <= 16)
					++nQty;
			}
		}

		row.m_nLift = nDivide;

		// apply the jobDifference formulas
		if(nRunVar > 0)
			nQty = nRunVar;
		else if(nQty == 0)
			nQty = nMultiply;
		else if(nMultiply > 1)
			nQty *= nMultiply;

		if(nSetVar > 1)
			nQty *= nSetVar;

		row.m_nSerQty = RoundQty(nQty, ser.Round);
	}


	private void PriceService(ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;
		int nSavedQty = itm.ActualQty;
		byte nCostBy = ser.CostBy;

		// set quantities
		if(IsPAPER(ser.CatNo))
		{
			// Paper from vendor 4 or 5 carries no cost calculation.
			if(itm.Vendor == 4 || itm.Vendor == 5)
				nCostBy = (byte)CostBy.NoCostNoPrice;
		}
		else if(!IsPRINT(ser.CatNo))
		{
			// calcuate quantities for Params, other variables from the Paper
			// and Press sections
			CalcSerQty(row);
		}
		// else press and digital get qty from DoSetUp / DoRunTimes

		bool bTimeCost = (nCostBy == (int)CostBy.TimeCostOnly || nCostBy == (int)CostBy.TimeAndMatCost);
		bool bMatCost = (nCostBy == (int)CostBy.MatCostOnly || nCostBy == (int)CostBy.TimeAndMatCost);
		// Costed by quantity with nothing computed falls back to the stored charge quantity.
		if(bMatCost && row.m_nSerQty == 0)
			row.m_nSerQty = itm.ChargeQty;

		itm.ActualQty = itm.ChargeQty = row.m_nSerQty;

		decimal cItemPrice = itm.MatCost;
		DoSetRunTables(row);
		int nTotalTime = row.m_nSetTime + row.m_nRunTime;

		// no Services.CostBy: just exit with 0 cost, price
		if(nCostBy == (int)CostBy.NoCostNoPrice)
		{
			// set times
			if(row.m_nSerQty == 0)
				itm.ActualQty = itm.ChargeQty = row.m_nSerQty = 1;  // avoid divide by 0
			itm.ActualTime = itm.ChargeTime = nTotalTime;
			itm.TimeCost = itm.MatCost = 0m;
			itm.Cost = itm.Price = Constants.NOCHARGE;
			return;
		}

		// get the set up and run time, set host tables, price and cost
		decimal cCostPerHour;
		if(bTimeCost)
		{
			if(nTotalTime == 0)
				nTotalTime = itm.ChargeTime;  // save with no press
			cCostPerHour = ser.CostHr;
			// With no hourly rate on the service, the rate is rebuilt from the saved time cost: 30
			// minutes costing 10 gives 20 per hour.
			if(cCostPerHour == 0 && itm.TimeCost > 0 && itm.ChargeTime > 0)
				cCostPerHour = 60m * itm.TimeCost / itm.ChargeTime;
			itm.ActualTime = itm.ChargeTime = nTotalTime;
			itm.TimeCost = nTotalTime * cCostPerHour / 60m;
			itm.TimeCost = MakeExactCents(itm.TimeCost);
		}
		else
		{
			itm.ActualTime = itm.ChargeTime = nTotalTime;
			itm.TimeCost = 0m;
		}

		if(bMatCost)
		{
			// calcuate cost from set and run time
			if(row.m_nRunCost == 0 && nSavedQty > 0)
			{
				int nUnitsPer1000 = (ser.Unit == 2 ? 1000 : 1);
				bool bUnitsperHour = (ser.Unit == 3);
				decimal cOverHead = (decimal)(Math.Max(1, ser.CostOH));
				// m_nSetCost is an int in cents.
				decimal cSetup = row.m_nSetCost / 100m;
				decimal cVarMat = cItemPrice - cSetup;
				decimal cVarPerHour = 0;
				if(bUnitsperHour)
				{
					cVarPerHour = cVarMat / cOverHead;
				}
				else
				{
					cVarPerHour = (cVarMat * nUnitsPer1000) / (nSavedQty * cOverHead);
				}
				if(bUnitsperHour)
					row.m_nRunCost = (int)(0.99m + (100m * cVarPerHour * cOverHead));
				else
					row.m_nRunCost = (int)(0.99m + (100m * cVarPerHour * cOverHead
						* (decimal)itm.ChargeQty / nUnitsPer1000));
			}

			itm.MatCost = 0.01m * (row.m_nSetCost + row.m_nRunCost);
			itm.MatCost = MakeExactCents(itm.MatCost);
		}
		else
		{
			row.m_nSetCost = 0;
			row.m_nRunCost = 0;
			itm.MatCost = 0;
		}

		itm.Cost = itm.TimeCost + itm.MatCost;


		// Pricing
		// ========================
		if(ser.PriceBy == (int)PriceBy.NoPrice)
		{
			itm.Price = Constants.NOCHARGE;
			return;
		}

		// set price to save value
		if(ser.PriceBy == (int)PriceBy.AskPrice)
		{
			// save already value assigned prices
			return;
		}

		// set the price by markup on cost
		double dmarkup = GetMarkup(row);
		// Markup -1 means the paper wants no price.
		if(dmarkup == -1)
		{
			itm.Price = Constants.NOCHARGE;
			return;
		}

		if(ser.PriceBy == (int)PriceBy.UsePriceColumn)
		{
			double dSetRunPrice = (row.m_nSetPrice + row.m_nRunPrice) * 0.01;
			itm.Price = (decimal)(dSetRunPrice * dmarkup);
		}
		else if(ser.PriceBy == (int)PriceBy.UsePriceTable)
		{
			decimal dSetPrice = (decimal)row.m_nSetPrice * 0.01m;
			decimal dTablePrice = DoPriceTable(row);
			itm.Price = (dSetPrice + dTablePrice) * (decimal)dmarkup;
		}
		else  // PriceBy.CostPlusMarkup
		{
			itm.Price = itm.Cost * (decimal)dmarkup;
			if(IsPAPER(ser.CatNo) && itm.Vendor == 3)
			{
				decimal cMarkUp = itm.Price - itm.Cost;
				// Vendor 3 paper keeps the markup amount but records one tenth of the cost.
				itm.Cost = itm.Cost/10;
				itm.Price = itm.Cost + cMarkUp;  // add back the exta
			}
		}

		if(nCostBy == (int)CostBy.MatCostOnly && itm.MatCost == 0)
			itm.MatCost = itm.Price;

		// apply minimum price
		if(itm.Price < ser.MinPrice)
		{
			itm.Price = ser.MinPrice;
			if(itm.Cost == 0)
				itm.Cost = itm.Price;
			if(itm.ChargeQty == 0)
				itm.ChargeQty = 1;
		}

		// make the price end in exact pennies
		itm.Price = MakeExactCents(itm.Price);
	}	// PriceService()

	private void DoSetRunTables(ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;
		// Digital counts one plate; others count real plates without dummies.
		int nPlatesOut = (IsDIGIT(ser.CatNo) ? 1 : m_nPlates - m_nDummyPlates);

		// prepare for 0 for set, but no standard time from the paper type
		double dMinutesPer = 0.0, dMinutesOut = 0.0, dMinutes = 0.0;
		int nRowIndex = 0;

		// set up and per time from service record
		int nSetFor = SerTable.Columns["SetFor1"].Ordinal;
		// Services carry five set-up charge groups of four columns from SetFor1: quantity type,
		// minutes times 100, set cost and set price in cents.
		for(int i=0; i<5; i++)
		{
			int nCharges = nSetFor + (i*4);
			int nQtyBy = (int)ser[nCharges];
			int nPer = 0;

			// first determine which quantity to use
			switch(nQtyBy)
			{
			case 1: // qantity by one 
				nPer = 1;
				break;
			case 2: // quantity by plates
				nPer = nPlatesOut;
				break;
			case 4: // quantity by press colors
				nPer = GetQtyBy(2, row);
				break;
			case 3: // quantity by paper colors
				nPer = GetQtyBy(3, row);
				break;
			case 5: // quantity by 2-sided
				nPer = (m_b2Sides ? 1 : 0);
				break;
			case 6: // quantity by passes
				nPer = m_nPasses;
				break;
			case 7: // quantity by wash up
				nPer = m_nWash;
				break;
			case 8: // quantity by waist mixed
				nPer = m_nMix;
				break;
			}

			if(nPer > 0)
			{
				int nTime = (int)ser[++nCharges];
				int nSetUp = (int)ser[++nCharges];
				int nRunAmount = (int)ser[++nCharges];

				// add quantity for setup time
				if(nTime > 0)
				{
					dMinutesPer = 0.01*nTime;
					dMinutesOut = nPer * dMinutesPer;
					dMinutes += dMinutesOut;
					++nRowIndex;	// for array
				}

				// add set up cost and price
				if(nSetUp > 0)
				{
					row.m_nSetCost += nPer * nSetUp;
				}
				if(nRunAmount > 0)
				{
					row.m_nSetPrice += nPer * nRunAmount;
				}
			}
		}

		// add times for paper size, color, coverage and register
		// This is valid for Sheetfed
		if(itm.ItemID == this.m_nPressID)
		{
			if(this.m_bUsePapStds)
			{
				dMinutesOut = nPlatesOut * this.m_dPapSetup;
				dMinutes += dMinutesOut;
			}

			if(this.m_dPapDifSetup != 0)
			{
				dMinutes += this.m_dPapDifSetup;
			}

			if(m_JobDiff[m_nSumRow,1] > 0)
			{
				dMinutesPer = 0.01 * m_JobDiff[m_nSumRow, 1];
				dMinutesOut = nPlatesOut * dMinutesPer;
				dMinutes += dMinutesOut;
			}
		}

		// save set time in Up column, round to minutes only at the end
		row.m_nSetTime = (int)(0.9999 + dMinutes);

		// begin at break and only accumulate when a run rate is found
		int nQtyFor = SerTable.Columns["QBreak1"].Ordinal;
		// Nine quantity breaks of four columns from QBreak1: break, units per hour times 100, cost
		// and price; a zero fifth break turns off Step. Step 2 is linear, 1 and 4 interpolate, 3
		// and above charge the first break once.
		int nSerMaxBrk = (int)ser[nQtyFor + 4];
		int nSerStep = (nSerMaxBrk <= 0 ? 0 : ser.Step);
		int nSerQty = row.m_nSerQty;
		bool bIsLinear = (nSerStep == 2);
		bool bSkip0 = (nSerQty > 1 && nSerStep >= 3);		// first break is charged once
		bool bIsStep = (nSerStep == 1 || nSerStep == 4);

		int nBreak1 = 0, nQMaxAtRowB = 0, nRowB = nQtyFor, nRowA = nQtyFor;
		int nUnitsHr = (int)ser[nRowB + 1];					// (1,2)
		int nCostbook = (bIsLinear ? 0 : (int)ser[nRowB + 2]);
		int nPrice = (bIsLinear ? 0 : (int)ser[nRowB + 3]);

		for(int i = (bSkip0 ? 1 : 0); i < 9; i++)
		{
			// find last entry before quantity
			if(IsWIDE_PRINTER(ser.CatNo))
			{
				// look for register and coverage overrides
				int nColReg = nRowB + 1 + (this.m_nReg * 4);
				int nColCov = nRowB + 2 + (this.m_nCov * 4);
				int nColPr = nRowB + 3 + System.Math.Max(this.m_nCov
					, this.m_nReg) * 4;
				nUnitsHr = (int) ser[nColReg];
				nCostbook = (int) ser[nColCov];
				nPrice = (int) ser[nColPr];
				nRowA = 0;
				break;
			}

			int nColBreak = nQtyFor + (i*4);
			int nQtyBreak = (int) ser[nColBreak];
			if(nQtyBreak > 0)
			{
				// save default in case price, speed or cost book are not set
				if(nQtyBreak <= nSerQty)
				{
					nRowB = nColBreak;
					if((int)ser[nRowB + 1] > 0)
						nUnitsHr = (int) ser[nRowB + 1];
					if(bIsLinear)
					{
						// Linear mode adds rate times quantity across each break span, so cost is
						// piecewise summed rather than a single rate.
						int nX = nQtyBreak - nBreak1;
						// add another break for hourly constant costs
						nCostbook += (nX * (int) ser[nRowB + 2]);
						nPrice += (nX * (int) ser[nRowB + 3]);
					}
					else
					{
						if((int)ser[nRowB + 2] > 0)
							nCostbook = (int) ser[nRowB + 2];
						if((int)ser[nRowB + 3] > 0)
							nPrice = (int) ser[nRowB + 3];
					}
					nBreak1 = nQtyBreak;
				}

				if(nQtyBreak >= nSerQty)
				{
					if(bIsLinear)
					{
						int nX = nSerQty - nBreak1;
						nCostbook += (nX * (int) ser[nColBreak + 2]);
						nPrice += (nX * (int) ser[nColBreak + 3]);
					}
					else
					{
						nRowA = nColBreak;
						nQMaxAtRowB = nQtyBreak;
					}
					break;
				}
			}
		}	// for

		// look for default, before and after interpolation numbers
		if(nRowA == nQtyFor)
			nRowA = 0;

		if(nRowA == 0 || nRowA == nQtyFor)
		{
			row.m_dUnitsHr = (double) nUnitsHr *.01;
			row.m_nRunCost = nCostbook;
			row.m_nRunPrice = nPrice;
		}
		else if (bIsStep)
		{
			row.m_dUnitsHr = 0.01 * Interpolate(nSerQty, nBreak1, nQMaxAtRowB, nUnitsHr, (int)ser[nRowA + 1]);
			row.m_nRunCost = (int)Interpolate(nSerQty, nBreak1, nQMaxAtRowB, nCostbook, (int)ser[nRowA + 2]);
			row.m_nRunPrice = (int)Interpolate(nSerQty, nBreak1, nQMaxAtRowB, nPrice, (int)ser[nRowA + 3]);
		}
		else
		{
			if((int)ser[nRowA + 1] > 0)
				nUnitsHr = (int)ser[nRowA + 1];
			if((int)ser[nRowA + 2] > 0)
				nCostbook = (int)ser[nRowA + 2];
			if((int)ser[nRowA + 3] > 0)
				nPrice = (int)ser[nRowA + 3];

			row.m_dUnitsHr = nUnitsHr * .01;
			row.m_nRunCost = nCostbook;
			row.m_nRunPrice = nPrice;
		}

		// calculate press with paper adjustments, JobDifferences take precendence
		if(itm.ItemID == this.m_nPressID)
		{
			int nPressSpeed = (int)(this.m_bUsePapStds ?
				this.m_dPapSpeed : row.m_dUnitsHr);
			int nAdjPercent = this.m_nPapDifPercent;

			// Paper and job diff percentages slow the press: 10% turns 5000/hr into 4500.
			if(nAdjPercent != 0)
				nPressSpeed = (int)(nPressSpeed * (1.0 - 0.01 * nAdjPercent));

			nAdjPercent = m_JobDiff[m_nSumRow, 2];
			if(nAdjPercent != 0)
				nPressSpeed = (int)(nPressSpeed * (1.0 - 0.01 * nAdjPercent));

			int nLiftTable = (int)ser[nQtyFor + 5];

			// speed diff table run length always applies to psher defined speed,
			// optional for other speeds, center, offset, news speeds
			if(m_bUsePapStds || nLiftTable == 0)
			{
				dMinutesOut = GetSpeedAdj(m_nRunLength);
				if(dMinutesOut != 0.0)
					nPressSpeed = (int)(nPressSpeed * (1.0 + 0.01 * dMinutesOut));
			}

			row.m_dUnitsHr = (double) nPressSpeed;
		}

		// pass the time back up the chain to Quantity/(divider*multiplier)
		if(row.m_dUnitsHr > 0)
			row.m_nRunTime = (int)(0.9999 + 60*nSerQty/row.m_dUnitsHr);	// minutes
		else
			row.m_nRunTime = 0;

		// multiply set up and per 1000 by cost adjust
		float cRate = Math.Max(1f, ser.CostOH);

		// account for the first break charged once
		int nCostbookOverMax = 0, nPriceOverMax = 0;
		if(bSkip0)
		{
			// With first break charged once, that break's cost covers one unit and the rate covers
			// the rest.
			nSerQty--;
			nCostbookOverMax = (int)ser[nQtyFor + 2];
			nPriceOverMax = (int)ser[nQtyFor + 3];
		}
		else if(bIsLinear)
		{
			// Linear mode already holds the total, so it is multiplied by 1.
			nSerQty = 1;
		}
		switch(ser.Unit)
		{
		default:		// times 1000
			row.m_nRunCost = (int) (ROUNDUP + ((nCostbookOverMax
				+ (nSerQty*row.m_nRunCost)) * cRate));
			row.m_nRunPrice = (int) (ROUNDUP + (nPriceOverMax
				+ (nSerQty*row.m_nRunPrice)));
			break;
		// Unit 2 rates are per thousand: 2500 at 1200 cents gives 3000 cents.
		case 2:			// divided by 1000
			row.m_nRunCost = (int) (ROUNDUP + (((0.001 * nCostbookOverMax)
				+ (0.001 * nSerQty*row.m_nRunCost)) * cRate));
			row.m_nRunPrice = (int) (ROUNDUP + ((0.001 * nPriceOverMax)
				+ (0.001 * nSerQty*row.m_nRunPrice)));
			break;
		// Unit 3 only applies overhead here; hourly cost is figured from time elsewhere.
		case 3:			// per hour times set and run to get total hrs, times cost/hr
			row.m_nRunCost = (int) (ROUNDUP + (row.m_nRunCost * cRate));
			break;
		}
	}

	// compare column and row potions of table with quantity and report resulting cost or price
	private decimal DoPriceTable(ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;

		bool bLineItem = (itm.SerNo == 0);

		// the table id for the line item is saved in Out
		string sSql;
		if(bLineItem)
		{
			// use the Out field saved for the line item
			sSql = string.Format(
				"SELECT * FROM ServicePriceTables WHERE SerNo = {0} and Opt1 = 1",
				this.m_nPriceTableID);
		}
		else
		{
			sSql = string.Format(
				"SELECT * FROM ServicePriceTables WHERE SerNo = {0} and Opt1 = 0",
				ser.SerNo);
		}

		DataTable ptdt = db.GetDataTable(sSql, "dataset");
		if(ptdt.Rows.Count == 0)
			return 0;

		// add up 8 table must have for the top
		const int tblMaxCols = 11;
		const int tblMaxRows = 13;
		const int tblCellsMax = tblMaxRows * tblMaxCols;
		const int tblTopRows = 8;
		int tblColl = ptdt.Columns.Count;
		if(tblCellsMax > tblColl - tblTopRows)
		{
			this.PriceInfo += "- Price Table does have enough fields.";
			return 0;
		}

		// assemble pricing column and row values
		m_PriceTbl = new int[tblMaxRows, tblMaxCols];
		DataRow prow = ptdt.Rows[0];
		int nField = tblTopRows;
		for(int nRow = 0; nRow < tblMaxRows; nRow++)
			for(int nCol = 0; nCol < tblMaxCols; nCol++)
				m_PriceTbl[nRow, nCol] = Functions.ToInt(prow[nField++]);

		// row 0 is y, column 0 is x, apply values from table top
		byte bAutoGrid = (byte)ptdt.Rows[0][2];
		byte bQtyByCell = (byte)ptdt.Rows[0][3];
		byte bSizeByCell = (byte)ptdt.Rows[0][4];
		byte bQtyByStep = (byte)ptdt.Rows[0][5];
		byte bSizeByStep = (byte)ptdt.Rows[0][6];

		if(this.m_PriceTbl[2, 0] == 0)
			bQtyByStep = 0;  // not used

		// How should it be priced?
		bool bIsStep = (bQtyByStep == 1 || bQtyByStep == 4);
		bool bIsLinear = (bQtyByStep >= 3);
		bool bOverRows = (bQtyByStep == 2);

		bool bDigital = false;
		if(!bLineItem)
			bDigital = IsDIGIT(ser.CatNo);

		// is there a column = 1
		bool bHasAuto = false;
		for(int i = 2; i < tblMaxCols; ++i)
		{
			// A size break of 1 marks a column that can take split quantity from the one before.
			if(this.m_PriceTbl[0, i] == 1)
			{
				if(bSizeByStep == 0 || (bAutoGrid > 0 && bAutoGrid + 1 == bSizeByStep))
					bHasAuto = true;
			}
		}

		int nSizeSplitQty = 0, nOverCol0 = 0, nSplitQty = 0;
		int nSizeQty = (itm.Out > 0 ? itm.Out : (itm.Sheets > 0 ? itm.Sheets : this.m_nSheetsSet));
		int nImpressDivide = (bSizeByCell == 3 ? 0 : (bSizeByCell == 2 ? 1000 : 1));
		int nUnitsHr = 0;

		// compute size quantity
		switch(bAutoGrid)
		{
		case 0:
			nSplitQty = (bDigital ? this.m_nPagesSet : this.m_nSheetsSet);
			nSizeSplitQty = 1;
			break;
		case 1:		// sheets
			nSplitQty = this.m_nSheetsSet;
			break;
		case 2:		// pages
			nSplitQty = this.m_nPagesSet;
			break;
		case 3:		// passes
			nSplitQty = this.m_nPasses;
			break;
		case 4:		// inks
			nSizeSplitQty = this.m_nSidesColumn;
			nUnitsHr = this.m_PriceTbl[0, nSizeSplitQty];
			if(nUnitsHr > 0)
			{
				row.m_nRunCost = (int)(ROUNDUP + 0.01 * nUnitsHr * row.m_nSerQty
					* Math.Max(1f, ser.CostOH));
				itm.MatCost = 0.01m * (row.m_nSetCost + row.m_nRunCost);
				itm.Cost = itm.TimeCost + itm.MatCost;
			}
			break;
		case 5:		// film size
			nSplitQty = nSizeQty;
			break;
		case 6:
			nSplitQty = this.GetDocSizeQty(14, row);  // inches
			break;
		case 7:
			nSplitQty = this.GetDocSizeQty(15, row);  // inches
			break;
		case 8:
			nSplitQty = this.GetDocSizeQty(16, row);  // l and w twice, inches
			break;
		case 9:
			nSplitQty = this.GetDocSizeQty(17, row);
			break;
		case 10:		// text area
			nSplitQty = this.GetDocSizeQty(17, row, true);  // sq ft
			break;
		}

		if(nSizeSplitQty == 0)
		{
			// search for highest break
			nSizeSplitQty = 1;
			for(; nSizeSplitQty < tblMaxCols - 1; nSizeSplitQty++)
			{
				// search for break just over size
				int nXLB = m_PriceTbl[0, nSizeSplitQty];
				int nXRB = m_PriceTbl[0, nSizeSplitQty + 1];
				// Quantity above a break followed by a split column is split: the first column
				// takes its break and the overflow goes to the next.
				if(nSplitQty > nXLB && nXRB == 1)
				{
					// another column with Split on
					if(bHasAuto)
					{
						// split the quantity into two columns
						nOverCol0 = nSplitQty - nXLB;
						nSplitQty = nXLB;
						break;
					}
				}
				if(nSplitQty <= nXLB || nXRB <= nXLB)
					break;		// no split
			}
		}

		// quantity to look up in the rows
		int nOverDivide = 1, nLeftRow = 1, nOverMax = 0, nQuantity2 = 0;
		switch(bQtyByCell)
		{
		case 0:		// Total
			nQuantity2 = m_nItemQty;
			break;
		case 1:		// quantity per set
			// ItemPrice recomputes one item/subitem per PriceIt() call; all m_ members are reset
			// by InitItemPricingMembers, so an instance keeps nothing between calls except
			// PriceInfo, which only grows.
			nQuantity2 = row.m_nSerQty;
			break;
		case 2:
		case 3:
			nQuantity2 = this.GetDocSizeQty(21, row, true);
			break;
		case 4:
			nQuantity2 = this.GetDocSizeQty(28, row);
			break;
		case 5:
			nQuantity2 = this.GetDocSizeQty(21, row, true) * m_nSides;
			break;
		case 6:
			nQuantity2 = this.GetDocSizeQty(28, row) * m_nSides;
			break;
		}

		// search for quantity range
		long cTotal = 0;
		int nQuantity1 = 0, nCurrQty = 0;
		int nRowsLast = tblMaxRows - 1;
		for(; nLeftRow <= nRowsLast; nLeftRow++)
		{
			int nTopRow = m_PriceTbl[nLeftRow, 0];
			int nTopMax = m_PriceTbl[Math.Min(nLeftRow + 1, nRowsLast), 0];
			// Row mode 2 prices each quantity band at its own row and sums them.
			if(bOverRows)
			{
				if(nQuantity2 < nTopRow || nTopMax == 0 || nLeftRow == nRowsLast)
					nCurrQty = nQuantity2;
				else if(nTopRow < nQuantity2)
					nCurrQty = nTopRow;
				else
					nCurrQty = nQuantity2;
				int nThisQty = nCurrQty - nQuantity1;
				long cPrice = m_PriceTbl[nLeftRow, nSizeSplitQty];

				if(bQtyByCell != 1)
				{
					// if not by sheets
					int nOverQty = this.GetQtyBy(2, row);  // by units per set
					nThisQty *= nOverQty;
				}
				cTotal += nThisQty * cPrice;
				nQuantity1 = nCurrQty;
			}

			if(nQuantity2 == nTopRow)
			{
				bIsStep = false;	// no further interpolation
				break;
			}
			if(nLeftRow == nRowsLast)
			{
				if(nQuantity2 <= nTopRow)
					break;  // default price on the last row
				bIsStep = false;
				break;
			}
			if(nQuantity2 > nTopRow)
			{
				if(nTopMax == 0)
				{
					bIsStep = false;  // keep out interpolation over max
					break;
				}
				if(nTopRow <= nTopMax)
					continue;
				nOverMax = nQuantity2 - nTopRow;
				nQuantity2 = nTopRow;  // cost the top table but no further
				bIsStep = false;
				nOverDivide = Math.Max(1, nTopMax);
				break;
			}
			if(nLeftRow != 1)
				break;
			bIsStep = false;	// will not be interpolating
			break;
		}

		if(bOverRows)
		{
			if(nImpressDivide > 1)
				cTotal = (long)((double)cTotal / nImpressDivide);
			return (decimal)cTotal * 0.0001m;
		}

		// multiplier for the cell prices
		int nMultiply = 1;
		// Size steps 13 and up price one unit; otherwise the quantity is per set or per item.
		int nPriceQty = (bSizeByStep >= 13 ? 1 : (bQtyByCell == 1 ? nQuantity2 : m_nItemQty));
		switch(bSizeByStep)
		{
		case 0:
			nMultiply = (bAutoGrid <= 3 ? nSplitQty : this.m_nPagesSet);
			break;
		case 1:
			nMultiply = 1;
			break;
		case 2:
			nMultiply = this.m_nSheetsSet;
			break;
		case 3:
			nMultiply = this.m_nPagesSet;
			break;
		case 4:
			nMultiply = this.m_nPasses;
			break;
		case 5:
			nMultiply = this.m_nSides;
			break;
		case 6:
			nMultiply = nSizeQty;
			break;
		case 7:
			nPriceQty = itm.ChargeQty - nOverMax;
			if(bSizeByCell == 3)
				nImpressDivide = 1;
			break;
		case 9:
		case 10:
		case 11:
		case 12:
			nMultiply = this.GetDocSizeQty(14 + bSizeByStep - 9, row);
			break;
		case 13:
		case 14:
		case 15:
		case 16:
			nMultiply = this.GetDocSizeQty(18 + bSizeByStep - 13, row);
			break;
		case 18:
			nMultiply = this.GetDocSizeQty(18, row, true);
			break;
		case 19:
			nMultiply = this.GetDocSizeQty(19, row, true);
			break;
		case 20:
			nMultiply = this.GetDocSizeQty(20, row, true);
			break;
		case 21:
			nMultiply = this.GetDocSizeQty(21, row, true);
			break;
		case 22:
			nMultiply = this.GetDocSizeQty(28, row);
			break;
		case 23:
			nMultiply = this.GetDocSizeQty(21, row, true) * m_nSides;
			break;
		case 24:
			nMultiply = this.GetDocSizeQty(28, row) * m_nSides;
			break;
		}

		// if table is only quantity on the x axis
		if(bQtyByCell == 1 && bSizeByStep == 0 && nOverCol0 == 0)
			nMultiply = 1;

		if(!bLineItem && ser.QtyBy == 8)
		{
			nPriceQty = row.m_nSerQty - nOverMax;
			nMultiply = 1;
		}

		if(nMultiply < 1)
			nMultiply = 1;

		// add Set Quantity
		long cCurrent = 0;
		// Linear tables charge row 1 for the set quantity first and the rest at the run cell.
		if(bIsLinear && nQuantity2 > 0)
		{
			int nSetQty = 1;
			if(bQtyByCell == 0)
			{
				if(bAutoGrid == 1)
					nSetQty = this.m_nSheetsSet;
				if(bAutoGrid == 2)
					nSetQty = this.m_nPagesSet;
			}
			cCurrent = this.m_PriceTbl[1, nSizeSplitQty];
			cCurrent *= nSetQty;
			nPriceQty -= nSetQty;
		}

		// calculate the run price
		long cFirstH = 0;
		if(nQuantity2 > 0)
		{
			cFirstH = this.GetCellPrice(nQuantity2, nLeftRow, nSizeSplitQty, bIsStep);
			cCurrent += this.GetSerPrice(nPriceQty, cFirstH, nImpressDivide) * nMultiply;
		}

		if(nOverMax > 0)
		{
			// with more quantity, but without another table column
			cFirstH = this.GetCellPrice(0, nLeftRow + 1, nSizeSplitQty, false);
			cCurrent += this.GetSerPrice(nOverMax, cFirstH, nOverDivide) * nMultiply;
		}

		// quantity split into the next column
		if(nOverCol0 > 0)
		{
			cFirstH = this.GetCellPrice(nQuantity2, nLeftRow, nSizeSplitQty + 1, bIsStep);
			cCurrent += this.GetSerPrice(nPriceQty, cFirstH, nImpressDivide) * nOverCol0;
			if(nOverMax > 0)
			{
				cFirstH = this.GetCellPrice(0, nLeftRow + 1, nSizeSplitQty + 1, false);
				cCurrent += this.GetSerPrice(nOverMax * nOverCol0, cFirstH, nOverDivide);
			}
		}

		// Table values are 1/10000 units: 125000 is 12.50.
		return (decimal) cCurrent * 0.0001m;
	}

	// return a setup or run-time cost or price
	private long GetCellPrice(int nQty, int nPriceRow, int nPriceCol, bool bInterpolate)
	{
		long cFirstH = 0;
		if(bInterpolate)
		{
			if(nQty > 0)
				cFirstH = (long) this.Interpolate(nQty, m_PriceTbl[nPriceRow - 1, 0], m_PriceTbl[nPriceRow, 0], m_PriceTbl[nPriceRow - 1, nPriceCol], m_PriceTbl[nPriceRow, nPriceCol]);
		}
		else
		{
			cFirstH = (long) GetCell(nPriceRow, nPriceCol);
			// An empty cell uses the row above it.
			if(cFirstH == 0 && nPriceRow > 1)
				cFirstH = (long) GetCell(nPriceRow - 1, nPriceCol);
		}

		return cFirstH;
	}

	// calculate total of multiple quantities
	private long GetSerPrice(int nQty, long nCellPrice, int nPricePer)
	{
		// Divide 1 multiplies, above 1 is per that many, 0 or less returns the cell as a flat
		// amount.
		if(nPricePer == 1)
			return nCellPrice * nQty;
		if(nPricePer > 1)
			return (long) ((double) nCellPrice * (double) nQty / nPricePer);
		return nCellPrice;  // if 0 or -1
	}

	// return a reader friendly cost or price
	private int GetCell(int nRow, int nCol)
	{
		return m_PriceTbl[nRow, nCol];
	}

	private void AskItemPrice(decimal cRevPrice)
	{
	} // AskItemPrice


	private void SetItemPrice(decimal cNewPrice)
	{
		// spread a new price over the priced services
		if(cNewPrice > 0.0000m && this.m_cDefPrice > Constants.NOCHARGE &&
			cNewPrice != this.m_cDefPrice)
		{
			cNewPrice = MakeExactCents(cNewPrice);
			PriceInfo += string.Format(" - Changed default price {0} to {1} "
				, this.m_cDefPrice, cNewPrice);

			// The new price is spread by ratio over priced services, each rounded to cents; the
			// rounding leftover goes to the last priced service so the parts add to the new total
			// exactly.
			decimal ratio = Decimal.Divide(cNewPrice, this.m_cDefPrice);
			this.m_cDefPrice = cNewPrice;
			ItmSerRow isrow = null;
			foreach (ItmSerRow row in ItmSerList)
			{
				if(row.itm.Price > Constants.NOCHARGE)
				{
					row.itm.Price = decimal.Round( 
						row.itm.Price * ratio, 2);
					cNewPrice -= row.itm.Price;
					isrow = row;
				}
			}
			if(cNewPrice != 0 && isrow != null)
				isrow.itm.Price += cNewPrice;
		}
	}

	// come up with the markup percent to apply to costs
	private double GetMarkup(ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;
		int nMkuptableSize = m_MarkupTbl.Rows.Count;
		int nMarkup = ser.Markup;
		double nTableMarkup = 0.0;
		double dPriceLvlMarkup = 1;

		if(IsPAPER(ser.CatNo))
		{
			if(m_bDigital)
				nMarkup = ser.Markup2;
			else if(this.m_nPressID == 0)
				nMarkup = ser.Markup3;
			if(nMarkup == -1)
				return -1;  // wants no price
		}

		// Markup numbers at least the table row count are a direct percent; others pick a
		// MarkupTable row interpolated on cost, row 0 holding cost breaks.
		if(nMarkup >= nMkuptableSize)
		{
			nTableMarkup = nMarkup;
		}
		else if(nMarkup > 0)
		{
			// search in the table column for markup and cost values
			int nCost = (int)(itm.Cost * 10000);
			int nClmnCount = m_MarkupTbl.Columns.Count;
			int nMrkup0 = 0, nMrkup1 = 0, nCost0 = 0, nCost1 = 0;
			for(int i = 0; i < nClmnCount; i++)
			{
				int nMrkup = (int)this.m_MarkupTbl.Rows[nMarkup][i];
				if(nMrkup > 0)
				{
					int nCst = (int)this.m_MarkupTbl.Rows[0][i] * 10000;

					// interpolate between two columns, drop any below the lowest column
					if(nCst <= nCost)
					{
						nCost0 = nCst;
						nMrkup0 = nMrkup;
					}
					if(nCst >= nCost)
					{
						nCost1 = nCst;
						nMrkup1 = nMrkup;
						break;
					}
				}
			}
			nTableMarkup = Interpolate(nCost, nCost0, nCost1, nMrkup0, nMrkup1);
		}
		nTableMarkup *= 0.01;

		// price level percentage adjustments
		if(m_nPriceLevel >= (int)PriceLevels.PL_1UP && this.m_nPriceLevel <= (int)PriceLevels.PL_50DN)
		{
			// Levels 8..107 add 1..100 percent; 108..157 subtract 1..50 percent. Level 10 gives
			// 1.03 times (1 + markup).
			int nLevelAdj = this.m_nPriceLevel >= (int)PriceLevels.PL_1DN
				? (int)PriceLevels.PL_1DN - this.m_nPriceLevel - 1 : this.m_nPriceLevel - (int)PriceLevels.PL_1UP + 1;

			dPriceLvlMarkup = 1 + (nLevelAdj*0.01);
			nTableMarkup = (1 + nTableMarkup) * dPriceLvlMarkup;
		}
		else
		{
			// Apply Services.Bid, Rush or Spcl in standard fashion
			if(m_nPriceLevel == (int)PriceLevels.PL_BID)
				dPriceLvlMarkup = ser.Bid;
			else if(m_nPriceLevel == (int)PriceLevels.PL_RUSH)
				dPriceLvlMarkup = ser.Rush;
			else if(m_nPriceLevel == (int)PriceLevels.PL_SPCL)
				dPriceLvlMarkup = ser.Spcl;
			if(dPriceLvlMarkup <= 0.0)
				dPriceLvlMarkup = 1;  // no negative or zero values
			// AdjustBy 0 scales only the markup part; otherwise the whole marked-up price.
			if(ser.AdjustBy == 0)
				nTableMarkup = 1 + (nTableMarkup*dPriceLvlMarkup);
			else
				nTableMarkup = (1 + nTableMarkup) * dPriceLvlMarkup;
		}

		return nTableMarkup;
	}

	private int RoundQty(int nQty, int nRound)
	{
		// round up quantity to what is available
		if(nRound > 1)
		{
			// Round up to a lot: 103 in lots of 25 gives 125.
			nQty = nRound*((nQty + nRound - 1)/nRound);
		}
		return nQty;
	}

	private int GetQtyBy(int nQtyBy, ItmSerRow row)
	{
		// 0 Not Used
		// 1 Quantity
		// 2 Pages
		// 3 Sheets
		// 4 Print Size               5 Film Size
		// 6 Cover Size               7 Text Size       8 Impressions
		// 9 Spoilage                 10 Wash: Plates;  11 Type: # Press Colors(0, 1, 2, or 4)
		// 12 Collate:                13 Not Used
		// 14 Text Up Media Width     15 Text Up Media Length
		// 16 Text Up Media Perimiter 17 Text Up Media Area
		// 18 Cover Up Media Width    19 Cover Up Media Length
		// 20 Cover Up Media Perimiter 21 Cover Up Media Area
		// 22 Not Used
		// 23 Media Ups Length        24 Media Ups Area
		switch(nQtyBy)
		{
		case 0:
			return 0;
		case 1:
			return m_nItemQty;
		case 2:
			// Document types 7 and up are per sheet: pages become sides and sheets become 1.
			return (m_nDocType < 7 ? m_nPagesSet : m_nSides);
		case 3:
			return (m_nDocType < 7 ? m_nSheetsSet : 1);
		case 4: // given paper up and run size
		case 5: // no waster
		case 6:
		case 7:
			return GetSheetsQty(nQtyBy, row);
		case 8: // impressions
			return m_nImpressions;
		case 9: // spoilage determined by Finishing only
			break;
		case 10: // wash up
			return m_nWash;
		case 11: // type seems redundant with the press widths
			return m_nMix;
		case 12: // up count is only appropriate on paper services
			return 1;
		case 13: // not used
			break;
		case 14: // text block size
		case 15:
		case 16: // text block perimiter
		case 17:
		case 18: // cover size
		case 19:
		case 20: // cover perimiter
		case 21:
			return GetDocSizeQty(nQtyBy, row);
		case 22: // not used
			break;
		case 23: // Media Ups Length
		case 24: // Media Ups Area
			return GetMatSizeQty(nQtyBy, row);
		case 25:
			return this.GetDocSizeQty(19, row) * m_nSides;
		case 26:
			return this.GetDocSizeQty(21, row) * m_nSides;
		}
		return 0;
	}

	private int GetDocSizeQty(int nQtyBy, ItmSerRow row, bool bFeet = false)
	{
		// 14 Text Up Media Width 15 Text Up Media Length 16 Text Up Media Perimiter 17 Text Up Media Area
		// 18 Cover Up Media Width 19 Cover Up Media Length 20 Cover Up Media Perimiter 21 Cover Up Media Area

		double dRawQty = 1;
		// Lengths are divided by 12 for feet and areas by 144 for square feet.
		double dFeetDiv = 12;  // use feet not square feet as default
		switch(nQtyBy)
		{
		case 14:
		case 18:			// constraining dimension
			dRawQty = this.m_fWidth; break;
		case 15:			// traveling dimension
		case 19:
			dRawQty = this.m_fHeight; break;
		case 16:			// height times two plus width times two
		case 20:
			dRawQty = (this.m_fWidth + this.m_fHeight) * 2; break;
		case 17:			// sq ft of text block times sheets
		case 21:
			dRawQty = this.m_fWidth * this.m_fHeight;
			dFeetDiv = 144;
			break;
		case 28:			// just the total sheets for running feet mail
			// Running feet multiplies sheets by area in square feet rounded up, at least 1.
			return m_nItemQty * m_nSheetsSet
				* Math.Max(1, (int)(ROUNDUP+(m_fWidth * m_fHeight / 144.0)));
		}
		// Cover codes 18 and up are totals over all sheets.
		if(nQtyBy > 17)
			dRawQty *= (m_nItemQty * m_nSheetsSet);
		if(bFeet)
			dRawQty /= dFeetDiv;
		return (int)(ROUNDUP + dRawQty);
	}

	// 5 Paper Run Size w/o Spoilage: item qty * total sheets for all paper services
	// 6 Paper Run Size w/ added waste: run size with make ready
	// 7 Total Sheets: item qty * total sheets for just one paper
	// 4 Total Sheets: sum of all Set0 for every paper finishing services
	private int GetSheetsQty(int nQtyBy, ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;

		if(!IsWIDE_MEDIUM(ser.CatNo))									// quantitiy and sheets are already for the press extents
		{
			switch(nQtyBy)
			{
			case 4:		// total sheets on all stock in each app run
				return m_nStdSzSheets;
			case 5:		// run size without make ready spoilage
				return m_nRunSzSheets;
			case 6:		// with make ready running size without waster added
				return m_nRunSzNoWaste;
			case 7:		// finishing size
				return m_nFinSzSheets;
			}
		}

		// Media sheets is item quantity times set ups mutiplied by ups
		int nPaperSheets = (m_nSheetsSet * m_nItemQty); // all 1s with no paper
		if(nQtyBy != 7 && itm.Up > 1)
			return (int)(ROUNDUP + ((float) nPaperSheets / itm.Up));
		return nPaperSheets;
	}

	private int GetMatSizeQty(int nQtyBy, ItmSerRow row)
	{
		DataSets.ItemsRow itm = row.itm;
		DataSets.ServicesRow ser = row.ser;

		// 23 Length
		// 24 Area
		if(itm.Width == 0 && itm.Height == 0)
		{
			switch(nQtyBy)
			{
			case 23:
				return m_nTotHeight;
			case 24:
				return m_nTotArea;
			}
		}

		float fTrimX = this.GetGutter(itm.Bleed);
		float fTrimY = this.GetGutter(itm.PrtAs);
		int nRunSzSheets = m_nItemQty * this.m_nSheetsSet;
		int nRunSz = nRunSzSheets;
		if(itm.Up > 1)
			nRunSz = (int)(ROUNDUP + ((float) nRunSzSheets / itm.Up));
		int nImgLen = 0, nImgWid = 0, nImgArea = 0;
		float dHeightIn = 0.0f, dLengthIn = 0.0f;
		if(!ser.IsSizeNull())
			ParseSize(ser.Size, ref dHeightIn, ref dLengthIn);
		bool bPrimary = (itm.Side1 > 0);
		float dDocWidthIn, dDocHeightIn;
		if(bPrimary)
		{
			dDocWidthIn = m_fWidth + fTrimX;
			dDocHeightIn = m_fHeight + fTrimY;
		}
		else
		{
			dDocWidthIn = itm.Width + fTrimX;
			dDocHeightIn = itm.Height + fTrimY;
		}
		// With no fixed length the document size runs along the roll; otherwise the service size
		// is used.
		if(dLengthIn == 0)
		{
			// width goes across the roll, heith goes along production side
			nImgLen = (int)(ROUNDUP+(nRunSz * dDocWidthIn));
			nImgWid = (int)(ROUNDUP+(nRunSz * dDocHeightIn));
			nImgArea = (int)(ROUNDUP + (nImgWid * dHeightIn));
		}
		else
		{
			// fixed sides
			nImgLen = (int)(ROUNDUP+(nRunSz * dHeightIn));
			nImgWid = (int)(ROUNDUP+(nRunSz * dLengthIn));
			nImgArea = (int)(ROUNDUP + (nImgWid * dHeightIn));
		}
		// Only the primary medium (Side1 > 0) stores the totals other services read.
		if(bPrimary)
		{
			this.m_nTotWidth = nImgLen;
			this.m_nTotHeight = nImgWid;
			this.m_nTotArea = nImgArea;
		}
		switch(nQtyBy)
		{
		case 23:		// Length
			return nImgWid;
		case 24:		// Area
			return nImgArea;
		}
		return 0;
	}

	private float GetGutter(int x)
	{
		switch(x)
		{
		case 1:
		case 2:
		case 3:
		case 4:
			// Codes 1..4 give 0.25 inch each, 5 gives 1.5 and 6 gives 2.
			return (float)(0.25 * x);
		case 5:
			return (float) 1.5;
		case 6:
			return (float) 2.0;
		default:
			return 0.0f;
		}
	}


	//****************************
	// Paper, press speed adjust, job difference paper table
	//****************************

	private void OpenDiffTable(int nPressSerNo, int nPapCatNo, string sPapRunSz)
	{
		// the following difference and speed tables aren't used elsewhere
		if(nPressSerNo == 0)
			return;

		// With no press or no diff row the paper and job diff arrays stay all zero, so every diff
		// term later adds nothing.
		this.m_SerDiffTbl = db.GetDataTable(string.Format(
			"SELECT * FROM ServiceDiffTables WHERE SerNo = {0}", nPressSerNo), "dataset");
		if(m_SerDiffTbl.Rows.Count == 0)
			return;  // shortcut to calculating paper differences and speed adjustments

		DataRow row = this.m_SerDiffTbl.Rows[0];
		int nClmn = 1, x, n;
		// The diff tables are filled from one ServiceDiffTables row by fixed column offsets: paper
		// diff from column 1 in groups of 4, job diff from 77 in groups of 5, speed pairs from
		// 172; rows 1..19 only, row 0 is the sum row.
		for(x = 1; x <= this.m_nLimitRow; ++x)
		{
			this.m_PapDiff[x, 0] = x;
			for(n = 1; n <= 4; ++n)
			{
				this.m_PapDiff[x, n] = (int) row[nClmn++];
			}
		}

		// Job diff column 0 holds the size threshold used in the size comparisons below, columns
		// 1..4 are the diffs summed into m_nSumRow.
		nClmn = 77;
		for(x = 1; x <= m_nLimitRow; ++x)
		{
			for(n = 0; n <= 4; ++n)
			{
				m_JobDiff[x, n] = (int)row[nClmn++];
			}
		}

		nClmn = 172;
		for(x = 0; x <= 8; ++x)
		{
			for(n = 0; n <= 1; ++n)
			{
				m_SpeedTbl[x, n] = (int) row[nClmn++];
			}
		}

		// adding paper, coverage, register , bleed, whitener diff surface
		const int nFirstRow = 1;
		const int nCoverageRow = 5;
		const int nRegisterRow = 9;
		const int nBleedRow = 13;
		const int nOpt2sidesRow = 14;

		if(IsSheet(nPapCatNo))
		{
			double dArea = 0;
			// A run size containing '#' skips the size rows entirely.
			if(sPapRunSz.Contains("#"))
				dArea = 0;
			else
				dArea = CalculateArea(sPapRunSz);
			if(dArea > 0)
			{
				// The size tests run smallest, smaller, largest, larger in that order; only the
				// first matching row is added.
				if(this.m_JobDiff[nFirstRow, 0] > 0 && dArea <= this.m_JobDiff[nFirstRow, 0])
					AddDiffAtRow(nFirstRow, "Smallest Size");
				else if(this.m_JobDiff[nFirstRow+1, 0] > 0 && dArea < this.m_JobDiff[nFirstRow+1, 0])
					AddDiffAtRow(nFirstRow+1, "Smaller Size");
				else if(this.m_JobDiff[nFirstRow+3, 0] > 0 && dArea >= this.m_JobDiff[nFirstRow+3, 0])
					AddDiffAtRow(nFirstRow+3, "Largest Size");
				else if(this.m_JobDiff[nFirstRow+2, 0] > 0 && dArea > this.m_JobDiff[nFirstRow+2, 0])
					AddDiffAtRow(nFirstRow+2, "Larger Size");
			}
		}

        // Coverage and register levels pick consecutive rows starting at 5 and 9, so level 1 uses
        // row 5; levels above the span reach later rows.
        if(m_nCov > 0)
			AddDiffAtRow(this.m_nCov + nCoverageRow - 1, "Coverage");

		if(this.m_nReg > 0)
			AddDiffAtRow(this.m_nReg + nRegisterRow - 1, "Register");

		if(this.m_nBleed > 0)
			AddDiffAtRow(nBleedRow, "Bleed");

		if(this.m_b2Sides)
			AddDiffAtRow(nOpt2sidesRow, "Side2");

		// apply limits to the sum row
		for(x = 1; x <= 4; x++)
		{
			// A positive limit in row m_nLimitRow caps each summed diff column; 0 means no cap.
			int nLimit = this.m_JobDiff[this.m_nLimitRow, x];
			if(nLimit > 0 && this.m_JobDiff[m_nSumRow, x] > nLimit)
				this.m_JobDiff[m_nSumRow, x] = nLimit;
		}
	}

	private void AddDiffAtRow(int nRow, string sAddDiff)
	{
		// add the row's differences to the sum row
		for(int x = 1; x <= 4; x++)
		{
			// Diffs accumulate into row m_nSumRow (0), which every later lookup reads as the
			// combined job difference.
			this.m_JobDiff[m_nSumRow, x] += this.m_JobDiff[nRow, x];
		}
	}

	private ItmSerRow AddItemSerRow(DataSets.ItemsRow itm,
		DataSets.ServicesRow ser)
	{
		ItmSerRow isrow = new ItmSerRow();
		isrow.itm = itm;
		isrow.ser = ser;
		this.ItmSerList.Add(isrow);
		return isrow;
	}

	private ItmSerRow GetItemSerRow(int nID)
	{
		foreach(ItmSerRow isrow in this.ItmSerList)
		{
			if(isrow.itm.ItemID == nID)
				return isrow;
		}
		return null;
	}

	private void ParseSize(string sSize, ref float fWidth, ref float fHeight)
	{
		// support paper services with size = "WxL"
		const int W = 0, L = 1;
		string[] sParts = new string[2];
		// Size "WxL" is lower-cased and split on x; a missing part leaves Convert.ToSingle to
		// fail.
		Functions.ToArray(sSize.ToLower(), "x", sParts);
		fWidth = Convert.ToSingle(sParts[W]);
		fHeight = Convert.ToSingle(sParts[L]);
	}

	private float CalculateArea(string sSize)
	{
		// calculate running length and area from run size
		const int W = 0, L = 1;
		float[] fParts = new float[2]{0f, 0f};
		ParseSize(sSize, ref fParts[W], ref fParts[L]);
		if(fParts[W] > 0 && fParts[L] > 0)
			return (fParts[W] * fParts[L]);
		if(fParts[W] > 0)
			return fParts[W];
		if(fParts[L] > 0)
			return fParts[L];
		// A size with neither part positive counts as area 1.
		return 1;
	}

	private double GetSpeedAdj(int nRunLength)
	{
		// Speed table rows are (run length, percent adjust); a run at or under the first length,
		// or an empty first length, takes row 0's adjust directly.
		int nLeftMax = m_SpeedTbl[0, 0];
		int nRightMax = 0, nLeftAdj = nRightMax, nRightAdj = nRightMax;
		if(nLeftMax == 0 || nRunLength <= nLeftMax)
			return m_SpeedTbl[0, 1];

		for(int i = 0; i < 9; i++)
		{
			int nAdjMax = m_SpeedTbl[i, 1];
			if(nAdjMax != 0)
			{
				int nStep = m_SpeedTbl[i, 0];
				if(nStep <= nRunLength)
				{
					nLeftMax = nStep;
					nLeftAdj = nAdjMax;
				}
				if(nStep >= nRunLength)
				{
					nRightMax = nStep;
					nRightAdj = nAdjMax;
					break;
				}
			}
		}

		return Interpolate(nRunLength, nLeftMax, nRightMax, nLeftAdj, nRightAdj);
	}

	private int GetPasses(byte nSide1, byte nSide2)
	{
		byte bFirst = GetSideColors(nSide1);
		byte bSecond = GetSideColors(nSide2);
		bool bPerfect = false;
		if(bFirst == 0 && bSecond == 0)
			return 0;
		if(bFirst < bSecond)
		{
			// side with the most colors printed to first
			swap(ref bFirst, ref bSecond);
		}

		// PrintAs 2..4 treats the second side as matching the first and marks it perfecting for
		// the tandem count.
		if(this.m_nPrintAs > 1 && this.m_nPrintAs < 5)
		{
			bSecond = bFirst;  // double this match
			bPerfect = true;
		}

		// calculate passes with color capacity, equal sides get different impressions
		if(this.m_nColorHead == 0)
		{
			return bFirst + bSecond;
		}
		if(this.m_nColorHead <= (int)ColorHeads.NineOverZero)
		{
			// units 1 to 8, number of colors printed at a time
			int nUnits = this.m_nColorHead;
			// (colors + units)/(units+1) is an integer ceiling of colors per (units+1) heads, so 4
			// colors on ColorHead 1 gives (4+1)/2 = 2 passes for that side.
			return (bFirst + nUnits)/(nUnits+1) + (bSecond + nUnits)/(nUnits+1);
		}
		if(this.m_nColorHead <= (int)ColorHeads.NineOverNine)
		{
			// tandem, 2 to 9 (9 to 18) heads can be printed at once
			int nUnits = this.m_nColorHead - (int)ColorHeads.OneOverOne;  // 0 to 8
			int nPasses = (bFirst + nUnits)/(nUnits+1);  // round up
			if(bPerfect)
				nPasses *= 2;
			return nPasses;
		}
		// ColorHead above 17 counts one pass per printed side regardless of colors.
		if(bFirst > 0 && bSecond > 0)
			return 2;
		return 1;
	}

	private int GetRunLength(int nParts, int nPapUp, int nSheetsSet)
	{
		// calculate run length for the paper diff table
		int nPartsTimesItemQty = m_nItemQty * nParts;
		if(m_nDocType >= 7)
		{
			// per sheet, platform is directly from sheet count
			nPartsTimesItemQty *= nSheetsSet;
			nSheetsSet = 1;
		}

		if(m_nPrintAs > 4)
		{
			if(nSheetsSet > 0 && nPapUp > nSheetsSet)
			{
				// For PrintAs above 4 only the ups beyond the sheets per set reduce the run: 1000
				// parts with 8 up on 2 sheets gives ceil(1000/4) = 250.
				nPartsTimesItemQty = (int)(ROUNDUP + (nPartsTimesItemQty/((double)nPapUp/nSheetsSet)));
			}
		}
		else if(nPapUp > 1)
		{
			// just divide run length by ups
			nPartsTimesItemQty = (int)(ROUNDUP + ((double)nPartsTimesItemQty/nPapUp));
		}
		return Math.Max(1, nPartsTimesItemQty);
	}

	private double GetCaliper(DataSets.ServicesRow ser, string sPapNote)
	{
		double dCaliper = ser.Caliper;
		if(dCaliper == 0)
		{
			if(IsNCR(ser.CatNo))
			{
				dCaliper = 0.004;
			}
			else if(IsSheet(ser.CatNo))
			{
				// the weight is stored in the name
				int nWeight = Functions.ToIntFromTo(ser.Name, 0, 5);
				if(nWeight < 1)
					nWeight = Functions.ToIntFromTo(sPapNote, 0, 5);
				// Category 112 weights under 30 are scaled by 8.8 before the caliper lookup.
				if(ser.CatNo == 112 && nWeight < 30)
					nWeight = (int)(nWeight * 8.8);
				dCaliper = WeightToCaliper(nWeight, ser.CatNo);
			}
			else
			{
				dCaliper = 0.004;
			}
		}
		return dCaliper;
	}

	private double WeightToCaliper(int nWeight, int nCatNo)
	{
		if(nCatNo > 112)	// no envelopes
			return 0.004;

		// default weights
		int nOffset = nCatNo - 101;
		// A weight of 0 or above 999 takes the category default weight instead.
		if(nWeight == 0 || nWeight > 999)
		{
			int[] nDefWeight = {20, 60, 67, 110, 20, 20, 60, 60, 60, 65, 60, 65};
			nWeight = nDefWeight[nOffset];
		}

		// calculate on different calipers
		int[] nRefCaliper = {200, 507, 343, 416, 200, 200, 300, 300, 507, 278, 507, 278};
		// Caliper scales 0.004 by weight over one tenth of the category's reference value: weight
		// 20 with reference 200 gives 0.004 * 20/20 = 0.004.
		return 0.004 * (nWeight / (0.1 * nRefCaliper[nOffset]));
	}

    public static bool IsProof(int nCatNo)
    {
        return (nCatNo == (int)SerCats.CAT_PROOF);
    }

    public static bool IsPlate(int nCatNo)
    {
        return (nCatNo == (int)SerCats.CAT_PLATE);
    }

    public static bool IsPAPER(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_BOND && nCatNo <= (int)SerCats.CAT_PAPERX);
    }

    public static bool IsEnvelope(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_ENV && nCatNo <= (int)SerCats.CAT_ENVX);
    }

    public static bool IsSheet(int nCatNo)
    {
        return (IsPAPER(nCatNo) && !IsEnvelope(nCatNo));
    }

    public static bool IsNCR(int nCatNo)
    {
        return (nCatNo == (int)SerCats.CAT_NCR);
    }

    public static bool IsOtherPap(int nCatNo)
    {
        return (IsPAPER(nCatNo) && nCatNo > (int)SerCats.CAT_ENVX);
    }

    public static bool IsPRINT(int nCatNo)
    {
        return (IsPRESS(nCatNo) || IsDIGIT(nCatNo));
    }

    public static bool IsPRESS(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_PRESS && nCatNo <= (int)SerCats.CAT_PRESSX);
    }

    public static bool IsDIGIT(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_DIGIT && nCatNo <= (int)SerCats.CAT_DIGITX);
    }

    public static bool IsWIDE_FORMAT(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_WIDE1 && nCatNo <= (int)SerCats.CAT_MEDIUMX);
    }

    public static bool IsWIDE_PRINTER(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_WIDE1 && nCatNo <= (int)SerCats.CAT_WIDEX);
    }

    public static bool IsWIDE_MEDIUM(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_MEDIUM && nCatNo <= (int)SerCats.CAT_MEDIUMX);
    }

    public static bool IsFinishing(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_FINISH && nCatNo <= (int)SerCats.CAT_FINISHX);
    }

    public static bool IsBroker(int nCatNo)
    {
        return (nCatNo >= (int)SerCats.CAT_BROKER && nCatNo <= (int)SerCats.CAT_BROKERX);
    }

    public static bool IsQSale(int nCatNo)
    {
        return (nCatNo == (int)SerCats.CAT_QSALE);
    }

	private void swap(ref byte nSide1, ref byte nSide2)
	{
		byte temp = nSide1;
		nSide1 = nSide2;
		nSide2 = temp;
	}

	private byte GetSidesNdx(byte nSide1, byte nSide2)
	{
		if(nSide1 < nSide2)
			swap(ref nSide1, ref nSide2);
		byte nSidesNdx = 1;
		if(nSide1 == 0 && nSide2 == 0)
			nSidesNdx = 0;  // 0 = none
		else if(nSide1 == 1 && nSide2 == 1)
			nSidesNdx = 2;
		else if(nSide1 > 1 && nSide2 == 0)
			nSidesNdx = 3;
		else if(nSide1 > 1 && nSide2 == 1)
			nSidesNdx = 4;
		else if(nSide1 > 1 && nSide2 > 1)
			nSidesNdx = 5;
		return nSidesNdx;
	}

	private byte GetSidesPrinted(byte nSide1, byte nSide2)
	{
		// 0 = none, 1 = one side, 2 = both sides
		byte nSidesPrinted;
		if(nSide1 > 0 && nSide2 > 0)
			nSidesPrinted = 2;
		else if(nSide1 <= 0 && nSide2 <= 0)
			nSidesPrinted = 0;
		else
			nSidesPrinted = 1;
		return nSidesPrinted;
	}

	private byte GetColorsPrinted(byte nSide1, byte nSide2)
	{
		return (byte)(GetSideColors(nSide1) + GetSideColors(nSide2));
	}

	private byte GetSideColors(byte nSide)
	{
		// Side codes 1..5 are a color count as is; codes 6 and above subtract 5, so 6 counts as 1
		// color and 9 as 4; 0 counts as none.
		return nSide >= 1 ? nSide >= 6 ? (byte)(nSide - 5) : nSide : (byte)0;
	}

	private decimal MakeExactCents(decimal cCurr)
	{
		// Decimal.Round is "banker's rounding"
		return Decimal.Round(cCurr + 0.0049m, 2);
	}

	private double Interpolate(int nQty, int nQty1, int nQty2, int nVal1, int nVal2)
	{
		// Linear interpolation between (nQty1,nVal1) and (nQty2,nVal2). Any zero break, an empty
		// span or a flat value returns nVal1, or nVal2 when nVal1 is 0, so a one-sided bracket
		// yields its only known value. Example: qty 150 between (100,40) and (200,60) gives 40 +
		// 0.2*50 = 50.
		int nAx = nQty2 - nQty1;
		int nAy = nVal2 - nVal1;
		// Guard keeps du from dividing by zero when both breaks are the same.
		if(nQty == 0 || nQty1 == 0 || nQty2 == 0 || nAx == 0 || nAy == 0)
			return (nVal1 != 0 ? nVal1 : nVal2);
		if(nVal2 == 0)
			return nVal1;

		double du = (double)nAy / nAx;
		return nVal1 + du * (nQty - nQty1);
	}

	private void InitItemPricingMembers()
	{
		// these are created for each pass of PriceIt()
		m_nPaperID = 0; m_nPressID = 0; m_nPressSerNo = 0;
        m_nDocType = 0; m_nPriceLevel = 0; m_nRoundPrice = 0;
		m_nItemQty = 0; m_nItemSheets = 0; 
        m_nPlates = 0; m_nDummyPlates = 0; m_nSheetsSet = 0; m_nPagesSet = 0;
        m_nStdSzSheets = 0; m_nRunSzSheets = 0; m_nFinSzSheets = 0; m_nRunSzNoWaste = 0;

        m_dPapCaliper = 0;
		m_dPapSetup = 0; m_dPapSpeed = 0;
        m_nCov = 0; m_nReg = 0; m_nBleed = 0; m_nPrintAs = 0;

		m_nImpressions = 0; m_nPasses = 0; m_nRunLength = 0;
        m_nSidesColumn = 0; m_nColorHead = 0; m_nWash = 0; m_nMix = 0;
		m_bUsePapStds = false; m_nUseWasteBy = 0;
        m_b2Sides = false; m_nSides = 1; m_bDigital = false;
        m_dPapDifSetup = 0; m_nPapDifPercent = 0;
        m_dUseSetWaste = 0; m_dUseRunWaste = 0;
        m_nFinSetWaste = 0; m_dFinWPercent = 0;
		m_fWidth = 0; m_fHeight = 0;
        m_nMediumID = 0; m_nPrinterID = 0; m_nPriceTableID = 0;
		m_nUps = 0; m_nTotWidth = 0; m_nTotHeight = 0; m_nTotArea = 0; m_nPrintArea = 0;

		m_bPriceLocked = false; m_nWasSavedAs = 0;
		m_cDefCost = 0; m_cDefPrice = 0;

		// These are valid only for a repricing job
		m_MarkupTbl = new DataTable() ; m_WasteTbl = new DataTable();
		m_SerDiffTbl = new DataTable();
		m_PapDiff = new int[20, 5] ;
		m_JobDiff = new int[20, 5] ;
		m_SpeedTbl = new int[9, 2] ;
		m_nSumRow = 0;
		m_nLimitRow = 19;
		m_SetTbl = new int[20] ;
		m_RunTbl = new int[36] ;

		this.SerTable = new DataSets.ServicesDataTable();
		ItmSerList = new ArrayList();
	}

	public static string GetQtyBreaks(string sQtyList)
	{
		int nStepperQty = 0, nLeftBreak = 0, nRightBreak= 0;
		string sQtys = "";

		if(sQtyList == "Price List")
		{
			int nTenThSteps = 25;
			// A price list has 120 breaks: steps of 25 to 50, 50 to 1000, 100 to 10000, 1000
			// after.
			while(nStepperQty++ < 120)
			{
				if(nLeftBreak < 50)
					nTenThSteps = 25;
				else if(nLeftBreak < 1000)
					nTenThSteps = 50;
				else if(nLeftBreak < 10000)
					nTenThSteps = 100;
				else
					nTenThSteps = 1000;
				nLeftBreak += nTenThSteps;
				Functions.AddText(ref sQtys, nLeftBreak.ToString(), ",", "");
			}
		}
		else if(sQtyList == "Varies")
		{
			// generate a set of values that emphasize the steps
			sQtys = "500,1000,5000,10000";
		}
		else
		{
			// generate list from database of normal comma separated values
			// look for dash that delimits increments
			int nPos1 = Functions.IndexOf(sQtyList, "-");
			int nPos2 = Functions.IndexOf(sQtyList, "@");
			int nStepper = 0;
			// "A-B@S" steps by S from A through B; "S-B" steps by S up to B; a single number steps
			// 30 times.
			if(nPos1 > 0 && nPos2 > nPos1)
			{
				// break delimited by dashes with a repeat count
				nStepper = Functions.ToIntFromTo(sQtyList, nPos2 + 1, 0);
				nLeftBreak = Functions.ToIntFromTo(sQtyList, 0, nPos1) - nStepper;
				nRightBreak = Functions.ToIntFromTo(sQtyList, nPos1 + 1, nPos2);
			}
			else if(nPos1 > 0)
			{
				// break delimited by dashes
				nStepper = Functions.ToIntFromTo(sQtyList, 0, nPos1);
				nRightBreak = Functions.ToIntFromTo(sQtyList, nPos1 + 1, 0);
			}
			else
			{
				// break is repeated break on page
				nStepper = Functions.ToInt(sQtyList);
				nRightBreak = nStepper * 30;
			}

			// fill the string
			if(nStepper > 0 && nRightBreak > nStepper)
			{
				int i = 0;
				// At most 1000 breaks.
				while(nLeftBreak < nRightBreak && i++ < 1000)
				{
					nLeftBreak += nStepper;
					Functions.AddText(ref sQtys, nLeftBreak.ToString(), ",", "");
				}
			}
		}

		return sQtys;
	}

}
