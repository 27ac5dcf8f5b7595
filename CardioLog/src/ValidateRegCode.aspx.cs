/*
 * Receives the result of a remote activation check and answers with a script in Redir that acts on
 * top.document, the outermost window. A referrer that does not start with both the configured
 * ValidateRegCodeUrl and the fixed vendor prefix gets an error message in that window. status=1
 * stores the r code, if present, and sends the top window to index.aspx. Any other status shows an
 * invalid-code message.
 */
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using CardioLog.API.ProductLicense;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class ValidateRegCode : System.Web.UI.Page
{
    public string Redir = string.Empty;

    protected void Page_Load(object sender, EventArgs e)
    {
        Log.LogTypes = Log.GetLogTypes();

        if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
        {
            Util.WriteLog("Running ValidateRegCode.");
        }

        // Only accept requests from our validation pages
        var referer = this.Request.UrlReferrer != null ? this.Request.UrlReferrer.AbsoluteUri : string.Empty;
        string msg;
        if (!referer.ToLower().StartsWith(GlobalSettings.Get("License", "ValidateRegCodeUrl").ToLower()) ||
            !referer.ToLower().StartsWith("http://www.vendor.example/"))
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                Util.WriteLog("Invalid page referer: " + referer);

            msg = Localization.getText("$Cannot validate the activation code$") + ".";
            // Writes into the outer page's LblError and hides its status element, the same
            // controls LicenseExpired uses for errors and the connecting message.
            this.Redir = "top.document.all['LblError'].innerHTML = '" + msg + "';top.document.all['status'].style.display='none'";
            return;
        }

        // Check for the server's response
        if (Request.Params["status"] != null && Request.Params["status"].ToString() == "1")
        {
            if (Request.Params["r"] != null)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Updating the registration code.");
                }
                // status=1 without r still redirects, leaving the stored code unchanged.
                Registration.SetRegistrationCode(Request.Params["r"].ToString());
            }

            // Go to DEFAULT
            this.Redir = "top.location.href='index.aspx'";
        }
        else // Invalid registration code
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Invalid registration code.");
            }

            string errmsg = Localization.getText("$Invalid activation code$") + ". " +
                    Localization.getText("$Contact$") + " <a target=\"_blank\" href=\"http://www.vendor.example/support/\" >" + Localization.getText("$Dordalio Support$") + "</a> " + Localization.getText("$for assistance$") + ".";

            // The message carries a link and is inserted through innerHTML, so its markup is
            // rendered in the outer page.
            this.Redir = "top.document.all['LblError'].innerHTML = '" + errmsg + "';top.document.all['status'].style.display='none'";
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
