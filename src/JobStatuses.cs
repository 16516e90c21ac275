/*
 * Declares plain data classes for job status updates, status lists and job conversion, each
 * holding only public get/set properties and a parameterless constructor. No constructor creates a
 * list, so jobStatuses, statuses and items stay null until assigned.
 */
using System.Collections.Generic;
using System.Web;

public class JobStatusUpdateModel
{
    public JobStatusUpdateModel()
    {
    }

    public string guid {get; set;}
    public int status {get;set;}
    public int customerNo {get;set;}
    public int contactNo { get; set; }
    public string note { get; set; }
    public string action {get;set;}
    public string approverName {get;set;}
}

public class JobStatus
{
    public int jobTypeNumber { get; set; }
    public int jobStatusNumber { get; set; }
    public string statusName { get; set; }

    public JobStatus()
    {
    }
}

public class JobStatuses
{
    public List<JobStatus> jobStatuses { get; set; }

    public JobStatuses()
    {
    }
}

public class JobStatusListModel
{
    public List<PlanStatusMapping> statuses { get; set; }
    public JobStatusListModel(){ }
}

public class PlanStatusMapping
{
    public int statusId { get; set; }
    public string name { get; set; }
}
public class JobConvertModel
{
    /// <summary>
    /// newStatus starts at 0, the same value an unset int would hold.
    /// </summary>
    public JobConvertModel() {
        newStatus = 0;
    }
    public string guid { get; set; }
    public int newType { get; set; }
    public int newStatus { get; set; }
    public List<JobConvertItem> items { get; set; }
}

public class JobConvertItem
{
    /// <summary>
    /// Each entry pairs an item number with a quantity for the items list of JobConvertModel.
    /// </summary>
    public int itemNo { get; set; }
    public int quantity { get; set; }
}

public class JobConvertResponse
{
    public string newGuid { get; set; }
    public string newJobNo { get; set; }
}
