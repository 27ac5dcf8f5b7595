// The controls of Management/UrlMappings/AddUrlMapping.aspx that addUrlMapping uses.
namespace CardioLog.Management.UrlMappings
{
	public partial class addUrlMapping
	{
		protected global::System.Web.UI.WebControls.DropDownList lstOrder;
		protected global::System.Web.UI.WebControls.TextBox txtPattern;
		protected global::System.Web.UI.WebControls.TextBox txtAction;
		protected global::System.Web.UI.WebControls.CheckBox chkAllowContinue;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
	}
}
