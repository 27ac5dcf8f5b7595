/*
 * Chooses the error panel to show from the err query value. Any other value, or none, leaves
 * PageTitle null and both placeholders as the markup set them.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web;

public class CustomError : System.Web.UI.Page
{
    public string PageTitle;

    protected global::System.Web.UI.WebControls.Label LblError;
    protected global::System.Web.UI.WebControls.PlaceHolder phAppPoolCannotAccessSQL;
    protected global::System.Web.UI.WebControls.PlaceHolder phSP2007AdaptorNotConfigured;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl bodyElement;

    protected void Page_Load(object sender, EventArgs e)
    {
    	// The optional message is HTML-encoded before it goes into the label, so query text is
    	// shown as text rather than markup.
    	if (Request.QueryString["err"] == "appPoolCannotAccessSQL")
        {
            PageTitle = "Cannot Access the CardioLog Lite Database";
            phAppPoolCannotAccessSQL.Visible = true;
            if (Request.QueryString["message"] != null)
            {
            	LblError.Text = "Error: " + HttpUtility.HtmlEncode(Request.QueryString["message"]);
            }
        }
        else if (Request.QueryString["err"] == "SP2007AdaptorNotConfigured")
        {
            PageTitle = "Reporting Data is Unavailable";
            phSP2007AdaptorNotConfigured.Visible = true;
            // Only this error variant gives the body a light grey background.
            bodyElement.Style.Add("background-color", "#f1f1f1");
        }
    }

    protected global::System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }

    protected global::System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }
}
