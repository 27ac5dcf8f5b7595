/*
 * Handles a request carrying update-check results as query or form parameters and turns them into
 * a client-side redirect script in Redir, which the page markup emits. Page_Load reloads log
 * levels, rejects a non-matching referrer and skips trial and evaluation editions. It then either
 * forwards c=0 to InstallUpdates.aspx, or feeds seven parameters to ProductUpdates and caches the
 * outcome in session. When an update is available and flagged for alert, it redirects the top
 * window to InstallUpdates.aspx. Every other path leaves Redir empty.
 */
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using CardioLog.API.ProductLicense;
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class CheckUpdates : System.Web.UI.Page
{
    /// <summary>
    /// JavaScript statement for the page markup; set only by the two redirect branches below.
    /// </summary>
    public string Redir = string.Empty;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Reloaded on every request so each Debug check below sees the current setting.
        Log.LogTypes = Log.GetLogTypes();

        if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
        {
            Util.WriteLog("Running CheckUpdates.");
        }

        // Only accept requests from our update pages
        var referer = this.Request.UrlReferrer != null ? this.Request.UrlReferrer.AbsoluteUri : string.Empty;
        // Both lower-cased StartsWith tests must pass: the referrer has to begin with the
        // configured ProductUpdatePath and with the fixed vendor prefix. A missing referrer
        // becomes the empty string and fails the fixed-prefix test.
        if (!referer.ToLower().StartsWith(GlobalSettings.Get("CardioLog", "ProductUpdatePath").ToLower()) ||
            !referer.ToLower().StartsWith("http://www.vendor.example/"))
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                Util.WriteLog("Invalid page referer: " + referer);
            return;
        }

        // If this is a Trial then don't do anything
        var productEdition = Edition.GetProductEdition();
        // Trial and Evaluation editions stop here, so nothing is cached and Redir stays empty.
        if (productEdition == LicenseInfo.CardioLogProductEdition.Trial ||
            productEdition == LicenseInfo.CardioLogProductEdition.Evaluation)
        {
            return;
        }

        // Get the Product info
        var name = GlobalSettings.Get("License", "ProductName");
        var version = GlobalSettings.Get("CardioLog", "Version");

        // If this is a request ot enabled the option
        if (Request.Params["c"] != null && Request.Params["c"] == "0")
        {
            // c=0 skips the update check and forwards only c=0, the product name and the version,
            // appended without URL encoding.
            Redir = "top.location.href='InstallUpdates.aspx?c=0&e=" + name + "&v=" + version + "'";
            return;
        }

        // Is this a request to check for updates?
        if (Request.Params["lv"] != null &&
            Request.Params["lr"] != null &&
            Request.Params["la"] != null &&
            Request.Params["ev"] != null &&
            Request.Params["er"] != null &&
            Request.Params["ea"] != null &&
            Request.Params["c"] != null
            )
        {
            // All seven parameters must be present, or nothing is cached. Their values go
            // unchanged into the ProductUpdates constructor in the order read.
            string latestVersion = Request.Params["lv"];
            string latestUrl32 = Request.Params["lr"];
            string latestUrl64 = Request.Params["la"];
            string errorVersion = Request.Params["ev"];
            string errorUrl32 = Request.Params["er"];
            string errorUrl64 = Request.Params["ea"];
            string checkupdates = Request.Params["c"];

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                Util.WriteLog("Initializing ProductUpdates: " +
                    latestVersion + ";" +
                    latestUrl32 + ";" +
                    latestUrl64 + ";" +
                    errorVersion + ";" +
                    errorUrl32 + ";" +
                    errorUrl64 + ";" +
                    checkupdates);

            ProductUpdates pUpdates = new ProductUpdates(latestVersion, latestUrl32, latestUrl64, errorVersion, errorUrl32, errorUrl64, checkupdates);
            // The properties read below are taken after this call, which receives the installed
            // name and version.
            pUpdates.CheckAvailableUpdates(name, version);

            // Cache check results
            this.Session["cud"] = System.DateTime.Now.ToString("s");
            this.Session["cu"] = pUpdates.IsUpdateAvailable.ToString();
            this.Session["uv"] = pUpdates.LatestVersion;
            this.Session["p32"] = pUpdates.UpgradePathx32;
            this.Session["p64"] = pUpdates.UpgradePathx64;
            this.Session["r"] = pUpdates.IsRequired ? "1" : "0";
            this.Session["c"] = pUpdates.IsConnected ? "1" : "0";
            this.Session["a"] = pUpdates.Alert ? "1" : "0";

            // Update found?
            if (pUpdates.IsUpdateAvailable == true)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Update available.");
                }

                // ALERT if necessary
                if (pUpdates.Alert == true)
                {
                    // Only an available update with Alert set reaches the redirect. Its query
                    // string reuses the session values just stored, unencoded.
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                    {
                        Util.WriteLog("Alert. Rediret to InstallUpdates.");
                    }

                    // Go to Install Updates Page
                    Redir = "top.location.href='InstallUpdates.aspx?c=" + this.Session["c"].ToString() + "&e=" + name + "&v=" + version + "&uv=" + this.Session["uv"].ToString() + "&p32=" + this.Session["p32"].ToString() + "&p64=" + this.Session["p64"].ToString() + "&r=" + this.Session["r"].ToString() + "'";
                }
            }
        }
    }

    /// <summary>
    /// Casts the request's profile to DefaultProfile; the cast throws if the configured profile is
    /// another type.
    /// </summary>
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
