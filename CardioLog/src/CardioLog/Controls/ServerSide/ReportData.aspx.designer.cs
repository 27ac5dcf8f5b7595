// The controls of Management/ReportData/ReportData.aspx that Management_ReportData_ReportData uses.
public partial class Management_ReportData_ReportData
{
	protected global::System.Web.UI.WebControls.Label LblError;
	protected global::System.Web.UI.WebControls.Label LblError2;
	protected global::System.Web.UI.WebControls.Literal JsScript;
	protected global::System.Web.UI.WebControls.CheckBox chkEnableCaching;
	protected global::System.Web.UI.WebControls.CheckBox chkLostEvents;
	protected global::System.Web.UI.WebControls.TextBox txtDays;
	protected global::System.Web.UI.WebControls.TextBox txtDateRange;
	protected global::System.Web.UI.HtmlControls.HtmlInputHidden txtID;
}
