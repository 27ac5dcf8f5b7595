/*
 * Adds a monitored source from a dialog. btnSave requires url, title and threshold, stores a new
 * record and writes a script that closes the window. That script reports back through
 * dialogArguments.callback, passing 0 on success or an error text on failure. btnCancel only
 * closes the window. A url that Util.SPManager cannot find is still saved, after a warning alert.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;

public partial class Management_Monitor_addMonitoredSource : System.Web.UI.Page
{
	protected System.Web.UI.WebControls.Label Label1;
	protected System.Web.UI.WebControls.Label Label2;
	protected System.Web.UI.WebControls.Label Label3;
	protected System.Web.UI.WebControls.TextBox txtUrl;
	protected System.Web.UI.HtmlControls.HtmlTableRow btnMore;
	protected System.Web.UI.WebControls.TextBox txtTitle;
	protected System.Web.UI.WebControls.TextBox txtThreshold;
	protected System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
	protected System.Web.UI.WebControls.LinkButton btnCancel;
	protected System.Web.UI.WebControls.LinkButton btnSave;
	protected System.Web.UI.HtmlControls.HtmlInputHidden txtServiceId;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

	protected void Page_Load(object sender, System.EventArgs e)
	{
	}

	protected void btnSave_Click(object sender, System.EventArgs e)
	{
		string callbackScript = "";

		try
		{
			// Fields are only checked for being non-empty; a blank field keeps the dialog open
			// with a message.
			if (txtUrl.Text != "" && txtTitle.Text != "" && txtThreshold.Text != "")
			{
				// The threshold is parsed before New runs. A non-numeric value such as 10a throws
				// a FormatException, nothing is stored, and the generic catch passes the message
				// to the callback.
				SystemSettings.MonitoredSources.New(txtUrl.Text, txtTitle.Text, Convert.ToInt32(txtThreshold.Text));

				// The lookup only decides which script is sent; the record is already stored at
				// this point.
				SharePointItem spitem = Util.SPManager[txtUrl.Text];
				if (spitem == null)
				{
					callbackScript = "<script>alert('Please note that the selected url is not in the portal tree'); self.close(); if (dialogArguments.callback) dialogArguments.callback(0); </script>";
				}
				else
				{
					callbackScript = "<script>self.close(); if (dialogArguments.callback) dialogArguments.callback(0); </script>";
				}

				// Response.Write puts the script ahead of the rendered page, so it runs as the
				// response loads.
				Response.Write(callbackScript);
			}
			else
			{
				errorDiv.InnerText = "Please fill out all the fields";
			}
        }
		catch (SqlException ex)
		{
			if (ex.Number == 2627) //Violation of UNIQUE KEY constraint
			{
				callbackScript = "<script>self.close(); dialogArguments.callback('This site already exists');</script>";
			}
			else
			{
                // Other SQL errors send their message, encoded for a script string, to the
                // callback.
                callbackScript = "<script>self.close(); dialogArguments.callback('" + Util.encodeJS(ex.Message) + "');</script>";
			}
			Response.Write(callbackScript);
		}
		catch (Exception ex)
		{
			callbackScript = "<script>self.close(); dialogArguments.callback('" + Util.encodeJS(ex.Message) + "');</script>";
			Response.Write(callbackScript);
		}
	}

	protected void btnCancel_Click(object sender, System.EventArgs e)
	{
		Response.Write("<script>self.close();</script>");
	}

	#region Web Form Designer generated code
	override protected void OnInit(EventArgs e)
	{
		//
		// CODEGEN: This call is required by the ASP.NET Web Form Designer.
		//
		InitializeComponent();
		base.OnInit(e);
	}
		
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{    
	}
	#endregion
	protected DefaultProfile Profile
	{
	    get
	    {
	        return (DefaultProfile)this.Context.Profile;
        }
    }

    protected HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }
}
