// The controls of Management/Agents/MOSS2007Agent.aspx that Management_Agents_MOSS2007Agent uses.
public partial class Management_Agents_MOSS2007Agent
{
	protected global::System.Web.UI.WebControls.TextBox TxtDomainName;
	protected global::System.Web.UI.WebControls.TextBox TxtSharePointServerName;
	protected global::System.Web.UI.WebControls.TextBox TxtTrackingCode;
	protected global::System.Web.UI.WebControls.Label LblError;
	protected global::System.Web.UI.WebControls.Label LblSuccess;
	protected global::System.Web.UI.WebControls.PlaceHolder FormFields;
	protected global::System.Web.UI.WebControls.TextBox txtTemplatesDir;
	protected global::System.Web.UI.WebControls.PlaceHolder phTemplatesDir;
}
