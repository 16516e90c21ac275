using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

/// <summary>
/// Conversions, text helpers and DataTable helpers shared by the pages and services.
/// </summary>
public static class Functions
{
    /// <summary>
    /// Text of a value; null and DBNull give "".
    /// </summary>
    public static string ToText(object value)
    {
        if (value == null)
        {
            return "";
        }
        return value.ToString();
    }

    /// <summary>
    /// Whole number of a value (a decimal text is cut to its whole part); empty or not a number gives 0.
    /// </summary>
    public static int ToInt(object value)
    {
        string sText = ToText(value).Trim();
        int nValue;
        if (int.TryParse(sText, out nValue))
        {
            return nValue;
        }
        decimal dValue;
        if (decimal.TryParse(sText, out dValue) && dValue >= int.MinValue && dValue <= int.MaxValue)
        {
            return (int)dValue;
        }
        return 0;
    }

    /// <summary>
    /// Decimal of a value; empty or not a number gives 0.
    /// </summary>
    public static decimal ToDec(object value)
    {
        decimal dValue;
        if (decimal.TryParse(ToText(value).Trim(), out dValue))
        {
            return dValue;
        }
        return 0;
    }

    /// <summary>
    /// The number at the start of the text from position nFrom up to (not including) nTo;
    /// nTo of 0 or past the end means to the end. "80# Gloss" from 0 to 5 gives 80.
    /// </summary>
    public static int ToIntFromTo(string sText, int nFrom, int nTo)
    {
        sText = ToText(sText);
        if (nFrom < 0 || nFrom >= sText.Length)
        {
            return 0;
        }
        int nEnd = (nTo <= 0 || nTo > sText.Length) ? sText.Length : nTo;
        if (nEnd <= nFrom)
        {
            return 0;
        }
        string sPart = sText.Substring(nFrom, nEnd - nFrom).TrimStart();
        int nLen = 0;
        while (nLen < sPart.Length && char.IsDigit(sPart[nLen]))
        {
            nLen++;
        }
        return ToInt(sPart.Substring(0, nLen));
    }

    /// <summary>
    /// Text of a cell; a missing table, row or column gives "".
    /// </summary>
    public static string GetCellT(DataTable table, string sColumn, int nRow = 0)
    {
        if (table == null || nRow < 0 || nRow >= table.Rows.Count || !table.Columns.Contains(sColumn))
        {
            return "";
        }
        return ToText(table.Rows[nRow][sColumn]);
    }

    public static string GetCellT(DataTable table, int nColumn, int nRow)
    {
        if (table == null || nRow < 0 || nRow >= table.Rows.Count || nColumn < 0 || nColumn >= table.Columns.Count)
        {
            return "";
        }
        return ToText(table.Rows[nRow][nColumn]);
    }

    public static string GetCellT(DataRow row, string sColumn)
    {
        if (row == null || !row.Table.Columns.Contains(sColumn))
        {
            return "";
        }
        return ToText(row[sColumn]);
    }

    /// <summary>
    /// Whole number of a cell; a missing table, row or column gives 0.
    /// </summary>
    public static int GetCellI(DataTable table, string sColumn, int nRow)
    {
        return ToInt(GetCellT(table, sColumn, nRow));
    }

    public static int GetCellI(DataTable table, int nColumn, int nRow)
    {
        return ToInt(GetCellT(table, nColumn, nRow));
    }

    public static int GetCellI(DataRow row, string sColumn)
    {
        return ToInt(GetCellT(row, sColumn));
    }

    /// <summary>
    /// Decimal of a cell; a missing table, row or column gives 0.
    /// </summary>
    public static decimal GetCellD(DataTable table, string sColumn, int nRow)
    {
        return ToDec(GetCellT(table, sColumn, nRow));
    }

    /// <summary>
    /// Appends sPrefix + sAdd to sText, with sSeparator between it and any text already there;
    /// an empty sAdd adds nothing.
    /// </summary>
    public static void AddText(ref string sText, string sAdd, string sSeparator, string sPrefix)
    {
        if (string.IsNullOrEmpty(sAdd))
        {
            return;
        }
        if (string.IsNullOrEmpty(sText))
        {
            sText = sPrefix + sAdd;
        }
        else
        {
            sText = sText + sSeparator + sPrefix + sAdd;
        }
    }

    /// <summary>
    /// Appends a "- Name: Value" line (lines separated by "&lt;br/&gt;").
    /// </summary>
    public static void AddBullet(ref string sText, string sName, string sValue)
    {
        AddText(ref sText, sValue, "<br/>", "- " + sName + ": ");
    }

    /// <summary>
    /// Splits the text at every separator; bTrim trims each part.
    /// </summary>
    public static string[] Split(string sText, string sSeparator, bool bTrim = true)
    {
        string[] parts = ToText(sText).Split(new string[] { sSeparator }, StringSplitOptions.None);
        if (bTrim)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }
        }
        return parts;
    }

    /// <summary>
    /// Exactly nCount parts of the text: split at the separator, the last part keeps the rest,
    /// missing parts are "". "John van Dyke" by " " into 2 gives "John", "van Dyke".
    /// </summary>
    public static ArrayList ToArrayList(string sText, string sSeparator, int nCount)
    {
        string[] parts = ToText(sText).Split(new string[] { sSeparator }, nCount, StringSplitOptions.None);
        ArrayList list = new ArrayList();
        for (int i = 0; i < nCount; i++)
        {
            list.Add(i < parts.Length ? parts[i] : "");
        }
        return list;
    }

    /// <summary>
    /// Fills the array with the parts of the text as ToArrayList does with the array's length.
    /// </summary>
    public static void ToArray(string sText, string sSeparator, string[] array)
    {
        ArrayList list = ToArrayList(sText, sSeparator, array.Length);
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = (string)list[i];
        }
    }

    /// <summary>
    /// Position of sFind in sText, or -1.
    /// </summary>
    public static int IndexOf(string sText, string sFind)
    {
        return ToText(sText).IndexOf(sFind, StringComparison.Ordinal);
    }

    /// <summary>
    /// The text before the separator (the first one, or the last one when bLast);
    /// the whole text when there is no separator.
    /// </summary>
    public static string GetLeft(string sText, string sSeparator, bool bLast)
    {
        sText = ToText(sText);
        int nPos = bLast ? sText.LastIndexOf(sSeparator, StringComparison.Ordinal) : sText.IndexOf(sSeparator, StringComparison.Ordinal);
        return nPos < 0 ? sText : sText.Substring(0, nPos);
    }

    /// <summary>
    /// The text after the separator (the first one, or the last one when bLast);
    /// "" when there is no separator.
    /// </summary>
    public static string GetRight(string sText, string sSeparator, bool bLast)
    {
        sText = ToText(sText);
        int nPos = bLast ? sText.LastIndexOf(sSeparator, StringComparison.Ordinal) : sText.IndexOf(sSeparator, StringComparison.Ordinal);
        return nPos < 0 ? "" : sText.Substring(nPos + sSeparator.Length);
    }

    /// <summary>
    /// The table as an HTML table: a header row of column names, then one row per data row.
    /// Columns named HIDE_... or ..._HIDE are left out; texts are HTML-encoded.
    /// </summary>
    public static string ToHtmlTable(DataTable table)
    {
        if (table == null)
        {
            return "";
        }
        List<DataColumn> columns = new List<DataColumn>();
        foreach (DataColumn column in table.Columns)
        {
            string sName = column.ColumnName.ToUpper();
            if (!sName.StartsWith("HIDE_") && !sName.EndsWith("_HIDE"))
            {
                columns.Add(column);
            }
        }
        StringBuilder html = new StringBuilder("<table>");
        html.Append("<tr>");
        foreach (DataColumn column in columns)
        {
            html.Append("<th>" + HttpUtility.HtmlEncode(column.ColumnName) + "</th>");
        }
        html.Append("</tr>");
        foreach (DataRow row in table.Rows)
        {
            html.Append("<tr>");
            foreach (DataColumn column in columns)
            {
                html.Append("<td>" + HttpUtility.HtmlEncode(ToText(row[column])) + "</td>");
            }
            html.Append("</tr>");
        }
        html.Append("</table>");
        return html.ToString();
    }

    /// <summary>
    /// The non-empty cells of the table, row by row, one per line ("&lt;br/&gt;" between them),
    /// e.g. an address.
    /// </summary>
    public static string ToTextRows(DataTable table)
    {
        string sText = "";
        if (table != null)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    AddText(ref sText, ToText(row[column]).Trim(), "<br/>", "");
                }
            }
        }
        return sText;
    }

    /// <summary>
    /// Gives an empty template table its one row, initialised by InitRow.
    /// </summary>
    public static void InitTable(DataTable table)
    {
        if (table.Rows.Count == 0)
        {
            DataRow row = table.NewRow();
            InitRow(row, table.Columns);
            table.Rows.Add(row);
        }
    }

    /// <summary>
    /// Sets every column of a new row to its empty value: "" for text, 0 (false, DateTime.MinValue)
    /// for value types; other types stay DBNull.
    /// </summary>
    public static void InitRow(DataRow row, DataColumnCollection columns)
    {
        foreach (DataColumn column in columns)
        {
            if (column.DataType == typeof(string))
            {
                row[column] = "";
            }
            else if (column.DataType.IsValueType)
            {
                row[column] = Activator.CreateInstance(column.DataType);
            }
        }
    }

    /// <summary>
    /// The card type text stored with a gateway payment: the gateway's payment method code as
    /// text, "" when no method is given (0).
    /// </summary>
    public static string GetCardType(int nPaymentMethod)
    {
        return nPaymentMethod > 0 ? nPaymentMethod.ToString() : "";
    }

    /// <summary>
    /// The rows of the table that pass every filter of the model (column name to a value, or to
    /// { value, matchMode } with matchMode startsWith, endsWith, equals or contains (the default);
    /// case-insensitive text match; empty values and unknown columns are skipped), sorted by
    /// SortField (SortOrder -1 descends).
    /// </summary>
    public static List<DataRow> LazyLoadDataTable(TableFilterModel model, DataTable table)
    {
        IQueryable<DataRow> query = table.AsEnumerable().AsQueryable();
        if (model.Filters != null)
        {
            foreach (KeyValuePair<string, object> filter in model.Filters)
            {
                if (!table.Columns.Contains(filter.Key))
                {
                    continue;
                }
                object value = filter.Value;
                string sMatchMode = "";
                if (value is JObject)
                {
                    sMatchMode = ToText(((JObject)value)["matchMode"]);
                    value = ((JObject)value)["value"];
                }
                string sValue = ToText(value).ToLower();
                if (sValue == "")
                {
                    continue;
                }
                string sMethod;
                switch (sMatchMode)
                {
                    case "startsWith":
                        sMethod = "StartsWith";
                        break;
                    case "endsWith":
                        sMethod = "EndsWith";
                        break;
                    case "equals":
                        sMethod = "Equals";
                        break;
                    default:
                        sMethod = "Contains";
                        break;
                }
                query = query.Where("Convert.ToString(it[@0]).ToLower()." + sMethod + "(@1)", filter.Key, sValue);
            }
        }
        List<DataRow> rows = query.ToList();
        if (!string.IsNullOrEmpty(model.SortField) && table.Columns.Contains(model.SortField))
        {
            string sField = model.SortField;
            Comparer<object> comparer = Comparer<object>.Create((a, b) => Comparer<object>.Default.Compare(a is DBNull ? null : a, b is DBNull ? null : b));
            if (model.SortOrder < 0)
            {
                rows = rows.OrderByDescending(row => row[sField], comparer).ToList();
            }
            else
            {
                rows = rows.OrderBy(row => row[sField], comparer).ToList();
            }
        }
        return rows;
    }

    /// <summary>
    /// The page of the rows: Rows rows from row First (all the rest when Rows is 0).
    /// </summary>
    public static IEnumerable<DataRow> LazyLoadApplyPaging(TableFilterModel model, List<DataRow> rows)
    {
        IEnumerable<DataRow> page = rows.Skip(Math.Max(0, model.First));
        if (model.Rows > 0)
        {
            page = page.Take(model.Rows);
        }
        return page.ToList();
    }
}
