using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public partial class SiteMaster : MasterPage
{
	private const string AntiXsrfTokenKey = "__AntiXsrfToken";
	private const string AntiXsrfUserNameKey = "__AntiXsrfUserName";

	protected void Page_Init(object sender, EventArgs e)
	{
		// PreLoad runs before the content page's Load, so the menu and labels are set before page
		// code runs.
		this.Page.PreLoad +=
				new System.EventHandler(master_Page_PreLoad);
	}

	protected void master_Page_PreLoad(object sender, System.EventArgs e)
	{
		// Skipped on postbacks, for a UserOption of 0 or less, and when the menu text is already
		// set.
		if (!this.IsPostBack && WebUser.UserOption > 0 && MenuBar.Text == "")
		{
			// The content page's string form and the JobType request value choose the menu text.
			string sPage = sender.ToString();
			int jobType = WebPage.GetRequestI(this.Request, "JobType");
			MenuBar.Text = WebPage.GetMenuBarText(sPage, jobType);
			SignOut.Text = WebUser.BuyName0;
			AboutHead.Text = WebUser.BuyName0;
			AboutBody.Text = WebUser.AboutWebUser();
			Copyright.Text = WebPage.GetCopyright(2);
		}
	}

	protected void Page_Load(object sender, EventArgs e)
	{
	}

	protected void LogOut(Object sender, LoginCancelEventArgs e)
	{
	}
}
