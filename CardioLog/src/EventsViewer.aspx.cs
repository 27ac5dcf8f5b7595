/*
 * Binds the event data set returned by EventLog.EventsDataset(50) to a grid, or shows a status
 * message when that set has no tables or loading fails.
 */
using System;
using System.DirectoryServices;
using System.Data.Sql;
using System.Data.SqlClient;

using System.Security.Principal;
using System.Security.Permissions;

using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;

public class Data_EventsViewer : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{      
	protected System.Web.UI.HtmlControls.HtmlGenericControl statusDiv;
	protected System.Web.UI.WebControls.GridView EventsGridView;
	protected System.Web.UI.HtmlControls.HtmlForm form1;
	
	protected void Page_Load(object sender, System.EventArgs e)
	{
       try {
            // Only a result with no tables at all shows the no-events message; a data set holding
            // an empty table still binds to the grid.
            if(EventLog.EventsDataset(50).Tables.Count > 0) {
                EventsGridView.DataSource = EventLog.EventsDataset(50);
                EventsGridView.DataBind();
            } else {
                statusDiv.InnerHtml = "No events to display.";
            }
		} catch (Exception err) {
		    // Errors are shown in red, using only the exception message.
		    statusDiv.Style.Add("color", "red");
		    statusDiv.InnerHtml = err.Message;            
		}
	}

	protected DefaultProfile Profile {
		get {
			return (System.Web.Profile.DefaultProfile)Context.Profile;
		}
	}
	protected HttpApplication ApplicationInstance {
		get {
			return Context.ApplicationInstance;
		}
	}
}
