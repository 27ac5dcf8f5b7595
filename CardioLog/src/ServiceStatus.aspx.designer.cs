/// <summary>
/// The controls of Management/Monitor/ServiceStatus.aspx that the page's code uses.
/// </summary>
public partial class Management_Monitor_ServiceStatus
{
	protected System.Web.UI.WebControls.Label lblScheduleType;
	protected System.Web.UI.WebControls.Label lblLastRunTime;
	protected System.Web.UI.WebControls.Label lblNextRunTime;
	protected System.Web.UI.HtmlControls.HtmlGenericControl statusDiv;
	protected System.Web.UI.WebControls.HyperLink HyperFileUrl;
}
