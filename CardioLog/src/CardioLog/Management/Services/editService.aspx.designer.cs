// The controls of Management/Services/editService.aspx that editService uses.
namespace CardioLog.Management.Services
{
	public partial class editService
	{
		protected global::System.Web.UI.WebControls.RadioButtonList rbScheduleList;
		protected global::System.Web.UI.WebControls.CheckBox chkEnableLogging;
		protected global::System.Web.UI.WebControls.TextBox txtSeconds;
		protected global::System.Web.UI.WebControls.Label lblNextRunTime;
		protected global::System.Web.UI.WebControls.Button btnSave;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden txtServiceId;
	}
}
