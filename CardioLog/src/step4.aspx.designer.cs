// The controls of Configuration/Step4.aspx that configuration_step4 uses.
public partial class configuration_step4
{
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblError;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblWarning;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl LblSuccess;
	protected global::System.Web.UI.WebControls.PlaceHolder phTreeServiceStatus;
	protected global::System.Web.UI.HtmlControls.HtmlGenericControl divServiceStatus;
}
