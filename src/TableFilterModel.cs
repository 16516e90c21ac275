/*
 * Carries filter entries, row offset and count, and sort settings, and Filters stays null until
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Web;

public class TableFilterModel
{
    public TableFilterModel()
    {
    }

    public Dictionary<String,Object> Filters { get; set; }
    public Int32 First { get; set; }
    public Int32 Rows { get; set; }
    public String SortField { get; set; }
    public Int32 SortOrder { get; set; }
}
