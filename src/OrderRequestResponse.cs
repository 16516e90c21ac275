/*
 * Carries the new job's id and number plus log text.
 */
using System.Web;

public class OrderRequestResponse
{
    public OrderRequestResponse()
    {

    }
    public int newJobId { get; set; }
    public string newJobNo { get; set; }
    public string logInfo { get; set; }
}
