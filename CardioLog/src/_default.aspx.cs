/*
 * Sends every request for this page to index.aspx; the redirect ends the response before any page
 * content renders.
 */
using System;
using CardioLog.API;

public class _default : System.Web.UI.Page
{

    #region Protected Parameters
    protected System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
    }

    protected System.Web.HttpApplication ApplicationInstance
    {
        get { return Context.ApplicationInstance; }
    }
    #endregion Protected Parameters

    protected void Page_Load(object sender, System.EventArgs e)
    {
        Response.Redirect("index.aspx");
    }
}
