/*
 * Sets the title, description, icon and top bar text of a page-views license notice, chosen by the
 * mode parameter: "alert" reports usage against quota, "error" reports the quota exceeded and
 * clears IsAlert; any other mode leaves the text fields empty.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using API=CardioLog.API;

public class LicensePageViewsLimitAlert : System.Web.UI.Page, IRequiresSessionState
{
	protected HtmlInputButton btnCancel;
	protected HtmlForm Form1;

	protected void Page_Load(object sender, System.EventArgs e)
	{
		if (Request.Params["mode"] == "alert") {
			// Both values are HTML-encoded before being placed in markup; a missing parameter
			// makes ToString throw.
			string usage = HttpUtility.HtmlEncode(Request.Params["usage"].ToString());
			string quota = HttpUtility.HtmlEncode(Request.Params["quota"].ToString());
			
			TopBarTitle = API.Localization.getText("$Alert$");
			Icon = "alertBig.gif";
			Title = API.Localization.getText("$High Page Views Usage$")+": "+usage+"%";
			// The format gets usage as {0} and quota as {1}; the current month name and year
			// follow it.
			Desc = String.Format(API.Localization.getText("$You have reached$"),usage,quota)+DateTime.Now.ToString("MMMM")+" "+DateTime.Now.Year.ToString()+".";
		}
		else if (Request.Params["mode"] == "error") {
			IsAlert = false;
			string quota = HttpUtility.HtmlEncode(Request.Params["quota"].ToString());
			
			TopBarTitle = API.Localization.getText("$Error$");
			Icon = "errorBig.gif";
			Title = API.Localization.getText("$Page Views Limit Exceeded$");
            // Format arguments are the quota, the month and year, and a line break.
            Desc = String.Format(API.Localization.getText("$You have exceeded your license limit$"), quota, DateTime.Now.ToString("MMMM")+" "+DateTime.Now.Year.ToString(), "<br/>")+
				"<br/><a class='prefsLink' href='http://www.dordalio.com/dordaliosite/contactus.asp'>Contact Dordalio</a> for assistance.";
			
		}
	}
	
	public string Title  = string.Empty;
	public string Desc  = string.Empty;
	public string TopBarTitle  = string.Empty;
	public string Icon  = string.Empty;
	public bool IsAlert = true;
}
