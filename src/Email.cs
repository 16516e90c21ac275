/*
 * Sends one mail message through an SmtpClient set up from the smtp mailSettings section,
 * optionally as HTML and with one file attachment, and reports failure as a string instead of
 * throwing.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Net.Mime;
using System.Linq;
using System.Web.UI;
using System.Web;

public class Email
{
    /// <summary>
    /// Returns an empty string on success. Any exception from building or sending becomes its
    /// message plus the client's host, port and delivery method, so callers test for "" rather than
    /// catching.
    /// </summary>
    public static string Send(string sFrom, string sTo, string sSubject, string sBody, string sAttachmentFullPath)
    {
        SmtpClient smtp = new SmtpClient();
        // Mono's SmtpClient takes only the network settings from web.config: take the delivery method as .NET does
        SmtpSection smtpSettings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
        smtp.DeliveryMethod = smtpSettings.DeliveryMethod;
        smtp.PickupDirectoryLocation = smtpSettings.SpecifiedPickupDirectory.PickupDirectoryLocation;
        try
        {
            using MailMessage mess = new MailMessage(sFrom, sTo, sSubject, sBody);
            // Mono's MailMessage.Dispose leaves the attachments, and so their files, open: dispose them as .NET does
            using AttachmentCollection attachments = mess.Attachments;
            // Any body containing a closing html tag is treated as HTML, and the same text is
            // added again as a text/html alternate view.
            if (sBody.Contains("</html>"))
            {
                ContentType mimeType = new System.Net.Mime.ContentType("text/html");
                AlternateView alternate = AlternateView.CreateAlternateViewFromString(sBody, mimeType);
                mess.IsBodyHtml = true;
                mess.AlternateViews.Add(alternate);
            }

            // A path that does not exist, including null, sends the mail without an attachment.
            if (Files.FileExists(sAttachmentFullPath))
            {
                String sFileName = Path.GetFileName(sAttachmentFullPath);
                FileStream fileStream = new FileStream(sAttachmentFullPath, FileMode.Open, FileAccess.Read);
                Attachment attachment = new System.Net.Mail.Attachment(fileStream, sFileName, MimeMapping.GetMimeMapping(sFileName));
                mess.Attachments.Add(attachment);
            }
            bool bGmail = smtp.Host.Contains("smtp.gmail.com");
            smtp.Send(mess);
            return "";
        }
        catch (Exception e)
        {
            return string.Format("{0} (host: {1}, port: {2}, method: {3})", e.Message, smtp.Host, smtp.Port, smtp.DeliveryMethod);
        }
    }
}
