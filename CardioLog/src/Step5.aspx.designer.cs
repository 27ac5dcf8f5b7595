// The controls of Configuration/Step5.aspx that Configuration_Step5 uses.
public partial class Configuration_Step5
{
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblError;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblWarning;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblSuccess;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl eventsFrame;
	protected global::System.Web.UI.WebControls.PlaceHolder phEvents;
}
