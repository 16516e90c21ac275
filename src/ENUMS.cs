/*
 * Declares the numeric codes for pricing, quantity, waste, break and category choices as enums
 * without behaviour. Each member counts up from zero or from the nearest explicit value before it,
 * so its integer depends on its position.
 */
using System.Web;






    public enum DocTypes { DOC_ORIG, DOC_SHEET, DOC_ENV, DOC_NAME, DOC_ORIGSET, DOC_SHEETSET, DOC_BLANK, DOC_PAD, DOC_TAB };

    public enum SavedAs { SavedDefault = 10, SavedMore, SavedLess };
    /// <summary>
    /// PER_OLD through PER_ASKED share names and values 0 to 6 with Multipliers, but PER_SERQTY is
    /// 11 here and 7 there, so casting one enum to the other matches only those first seven.
    /// </summary>
    public enum PricePer
    {
        PER_OLD, PER_ONE, PER_SHEET, PER_PAGE, PER_PASS, PER_SIDES, PER_ASKED, PER_WIDTH, PER_HEIGHT, PER_PERIMETER, PER_AREA,
        PER_SERQTY
    };

    public enum PriceLevels
    {
        PL_NORMAL,     // NO CHANGE      PUBLIC   $55
        PL_BID,     //                DEALER   $66
        PL_RUSH,     //       NET       NET      $77
        PL_SPCL,     //                SPECIAL  $88
        PL_USE_TABLE,     // APPLY THIS PRICETABLE
        PL_ASK_UPRICE,     // SELF-DETERMINED PRICE PER SERITEM
        PL_ASK_PRICE,
        PL_NONE2,
        /// <summary>
        /// PL_NONE2 is 7, so PL_1UP continues the run at 8, and the numbers between 8, 108 and 157
        /// have no member.
        /// </summary>
        PL_1UP = 8,      // 49.99 + 1.00 = 50.99
        PL_1DN = 108,     // 49.99 - 1.00 = 48.99
        PL_50DN = 157    // 49.99 - 0.50 = 49.49
    }

    public enum Multipliers
    {
        PER_OLD, PER_ONE, PER_SHEET, PER_PAGE, PER_PASS, PER_SIDES, PER_ASKED, PER_SERQTY, PER_LINE1,
        PER_DOCWIDTH, PER_DOCHEIGHT, PER_DOCPERIMETER, PER_DOCAREA,
        PER_TOTDOCWIDTH, PER_TOTDOCHEIGHT, PER_TOTDOCPERIMETER, PER_TOTDOCAREA, PER_LINE2,
        PER_TOTDOCWIDTH_FEET, PER_TOTDOCHEIGHT_FEET, PER_TOTDOCPERIMETER_FEET, PER_TOTDOCAREA_FEET, PER_TOTDOCAREA_FEET2,// VER 98
        PER_TOTPRINTAREA_FEET, PER_TOTPRINTAREA_FEET2// VER 1752
    };

    public enum CostBy { NoCostNoPrice, TimeCostOnly, MatCostOnly, TimeAndMatCost }
    public enum PriceBy { NoPrice, AskPrice, CostPlusMarkup, UsePriceColumn, UsePriceTable }

    public enum SetBy
    {
        SetNone, SetItem, SetPlate, SetSheet, SetPage, SetSide2, SetPass, SetWash, SetMix
    };

    /// <summary>
    /// Members count from 0, giving QTYBY_LINE1 13, QTYBY_LINE2 22 and ByTotDocAreaMethod2 28, so
    /// inserting a member anywhere shifts every later value.
    /// </summary>
    public enum QtyBy
    {
        NoQty, ByItmQty, ByPagesSet, BySheetsSet, ByStdSz, ByRunSz, ByRunSzNoWaste, ByFinSz, ByImpressions,
        ByPlate, ByWash, ByMix, ByLot, QTYBY_LINE1,
        ByDocWidth, ByDocLength, ByDocPerimeter, ByDocArea,
        ByTotDocWidth, ByTotDocLength, ByTotDocPerimeter, ByTotDocArea, QTYBY_LINE2,
        ByTotMatLength, // VER 2132
        ByTotMatArea,   // VER 2132
        ByTotPrintLength,
        ByTotPrintArea,
        QTYBY_EXTRAS, // EXTRA QTYBY'S START HERE:
        ByTotDocAreaMethod2
    };

    public enum TimeBy { UseSetupRunTables, UsePaperStandards }
    public enum WasteBy
    {
        /// <summary>
        /// UseWasteTblRow1 is 1 and UseWasteTblRowX is 19, with no names between them, and
        /// UseBuiltinWaste restarts at 250, making the last two 251 and 252.
        /// </summary>
        NoWaste, UseWasteTblRow1, UseWasteTblRowX = 19,
        UseBuiltinWaste = 250, UsePaperWasteRow, UseServiceWaste
    }
    public enum ColBreaks
    {
        COLBREAK_ONE, COLBREAK_SHEETS, COLBREAK_PAGES, COLBREAK_PASSES, COLBREAK_SIDES, COLBREAK_ASKED,
        COLBREAK_DOCWIDTH, COLBREAK_DOCLENGTH, COLBREAK_DOCPERIMETER, COLBREAK_DOCAREA,
        COLBREAK_DOCAREA_FEET // VER 1414 (NEW METHOD 2)
    };

    public enum RowBreaks
    {
        ROWBREAK_ITEMQTY, ROWBREAK_SERQTY, ROWBREAK_LINE1,
        ROWBREAK_TOTDOCAREA1, ROWBREAK_TOTDOCAREA2,
        ROWBREAK_TOTPRINTAREA1, ROWBREAK_TOTPRINTAREA2 // VER 1433
    };

    public enum SerCats
    {
        /// <summary>
        /// Groups occupy numeric blocks bounded by their first and X members, for example
        /// CAT_PRESSES 200 to CAT_PRESSX 299 and CAT_WIDE 700 to CAT_WIDEX 719.
        /// </summary>
        CAT_ITEM = 0, CAT_PREP = 1, CAT_PLATE = 6, CAT_PROOF = 7, CAT_PAPERS = 100, CAT_BOND = 101, CAT_NCR = 105,
        CAT_CCOVER = 112, CAT_ENV = 113, CAT_ENVX = 116, CAT_COPYPAP = 117, CAT_PAPERX = 199, CAT_PRESSES = 200,
        CAT_PRESS = 201, CAT_PRESSX = 299, CAT_DIGITS = 300, CAT_DIGIT = 301, CAT_DIGITX = 399, CAT_FINISH = 400,
        CAT_FINISHX = 499, CAT_BROKER = 500, CAT_OUTSIDE = 501, CAT_BUYOUT = 502, CAT_BROKERX = 599,
        CAT_WIDE = 700, CAT_WIDE1 = 701, CAT_WIDEX = 719, CAT_MEDIUM = 720, CAT_MEDIUMX = 799, CAT_QSALE = 999
    };

    public enum SerUnits { PER_HOUR, PER_EACH, PER_1000, PER_TOTAL, PER_FT, PER_SQFT };
    public enum HowToInter { BY_STEP, BY_LINEAR, BY_SUM, BY_1STEP, BY_1LINEAR };

    /// <summary>
    /// Implicit counting gives TwoOverZero 1 and OneOverOne 9, leaving 2 to 7 and 10 to 16 unnamed,
    /// though casting such an int still yields a ColorHeads value.
    /// </summary>
    public enum ColorHeads : int
    {
        OneOverZero, TwoOverZero, NineOverZero = 8,
        OneOverOne, NineOverNine = 17,
        __ClicksBy__ = 18,
        ClicksByFinQty = 19, ClicksByRunQty = 20
    };
