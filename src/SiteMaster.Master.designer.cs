public partial class SiteMaster
{
	protected global::System.Web.UI.WebControls.ContentPlaceHolder HeadContent;

	protected global::System.Web.UI.WebControls.Literal MenuBar;

	protected global::System.Web.UI.WebControls.Literal CartCount;

	protected global::System.Web.UI.WebControls.Literal SignOut;

	protected global::System.Web.UI.WebControls.Panel RightMenu;

	protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;

	protected global::System.Web.UI.WebControls.Literal Copyright;

	protected global::System.Web.UI.WebControls.Literal AboutHead;

	protected global::System.Web.UI.WebControls.Literal AboutBody;
}
