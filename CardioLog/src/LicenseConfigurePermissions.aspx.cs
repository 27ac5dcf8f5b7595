/*
 * Runs the product license configuration when the page loads. With a redir parameter, failures go
 * to the application event log and the browser is sent on to the index page with runonce=1;
 * without it, the page writes "Success" or the exception message and stack trace.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CardioLog.API.ProductLicense;
using System.Diagnostics;
using CardioLog.API;

public partial class Management_ProductLicense_LicenseConfigurePermissions : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        /* called as non-SP (non-STSADM) process if called from default.aspx */
        bool redirect = (Request.Params["redir"] != null);

        try
        {
            CardioLog.API.ProductLicense.SLPLicense.ConfigureLicenses();

            if (!redirect)
                Response.Write("Success");
        }
        catch (Exception ex)
        {
            if (redirect)
                Util.WriteEventLogEntry("CardioLog", ex, EventLogEntryType.Error);
            else
                Response.Write(ex.Message + "<br />" + ex.StackTrace);
        }
        finally
        {
            // This sits in finally, so the redirect follows both success and failure.
            if (redirect)
                Response.Redirect("/CardioLogLite/index.aspx?runonce=1");
        }
    }
}
