// The controls of Configuration/Step1.aspx that Configuration_Step1 uses.
public partial class Configuration_Step1
{
	protected global::System.Web.UI.HtmlControls.HtmlInputButton btnCancel;
}
