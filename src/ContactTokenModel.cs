/// <summary>
/// Plain data holder that pairs a token with customer name, contact name and email.
/// </summary>
public class ContactTokenModel
{
    public string token { get; set; }
    public string customerName { get; set; }
    public string contactName { get; set; }
    public string email { get; set; }

}
