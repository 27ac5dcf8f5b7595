/*
 * Drives the activation page. Page_Load picks one of two views: an invalid-license panel that
 * exposes the license admin tool path, or the activation form, prefilled from the stored
 * registration code on first load. The ValidateRegCode handler saves the check-updates choice and
 * then runs the online or manual path. Each path builds a dash-joined code; when it is accepted,
 * the code is stored and the browser is redirected to the default page, and when it is rejected,
 * LblError shows an error. For an ordinary online code, the final check goes to a hidden iframe
 * whose response, handled by ValidateRegCode.aspx, scripts the parent window.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using CardioLog.API.ProductLicense;

public class LicenseExpired : System.Web.UI.Page
{
    public string PageTitle;
    /// <summary>
    /// Hidden iframe markup emitted by the page; filled only by the online path for a non-admin
    /// code.
    /// </summary>
    public string ValidateRegCodeHTML = string.Empty;
    /// <summary>
    /// Set from configuration only when online activation runs.
    /// </summary>
    public string ClientInternetConnectionUrl = string.Empty;
    public string ManualActivationUrl = string.Empty;
    /// <summary>
    /// License admin executable path, set only in the invalid-license view.
    /// </summary>
    public string licAdminPath;
    /// <summary>
    /// Client script for the page after postback: showManual(); after a manual attempt, empty after
    /// an online one, null otherwise.
    /// </summary>
    public string Toggle;

    protected global::System.Web.UI.WebControls.RadioButton RbOnline;
    /// <summary>
    /// TxtAC1 to TxtAC8 take the eight four-character groups for online activation.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox TxtAC1;
    protected global::System.Web.UI.WebControls.TextBox TxtAC2;
    protected global::System.Web.UI.WebControls.TextBox TxtAC3;
    protected global::System.Web.UI.WebControls.TextBox TxtAC4;
    protected global::System.Web.UI.WebControls.TextBox TxtAC5;
    protected global::System.Web.UI.WebControls.TextBox TxtAC6;
    protected global::System.Web.UI.WebControls.TextBox TxtAC7;
    protected global::System.Web.UI.WebControls.TextBox TxtAC8;
    /// <summary>
    /// Single-box entry read instead of the eight groups when fast mode has made it visible.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox TxtAC100;
    protected global::System.Web.UI.WebControls.RadioButton RbManual;
    /// <summary>
    /// TxtAC11 to TxtAC18 repeat the registration code for manual activation and TxtAC21 to TxtAC28
    /// take the manual code. TxtAC101 and TxtAC102 are their fast-mode single boxes.
    /// </summary>
    protected global::System.Web.UI.WebControls.TextBox TxtAC11;
    protected global::System.Web.UI.WebControls.TextBox TxtAC12;
    protected global::System.Web.UI.WebControls.TextBox TxtAC13;
    protected global::System.Web.UI.WebControls.TextBox TxtAC14;
    protected global::System.Web.UI.WebControls.TextBox TxtAC15;
    protected global::System.Web.UI.WebControls.TextBox TxtAC16;
    protected global::System.Web.UI.WebControls.TextBox TxtAC17;
    protected global::System.Web.UI.WebControls.TextBox TxtAC18;
    protected global::System.Web.UI.WebControls.TextBox TxtAC101;
    protected global::System.Web.UI.WebControls.TextBox TxtAC21;
    protected global::System.Web.UI.WebControls.TextBox TxtAC22;
    protected global::System.Web.UI.WebControls.TextBox TxtAC23;
    protected global::System.Web.UI.WebControls.TextBox TxtAC24;
    protected global::System.Web.UI.WebControls.TextBox TxtAC25;
    protected global::System.Web.UI.WebControls.TextBox TxtAC26;
    protected global::System.Web.UI.WebControls.TextBox TxtAC27;
    protected global::System.Web.UI.WebControls.TextBox TxtAC28;
    protected global::System.Web.UI.WebControls.TextBox TxtAC102;
    protected global::System.Web.UI.WebControls.CheckBox CbGetUpdates;
    protected global::System.Web.UI.WebControls.Button BtnActivate;
    protected global::System.Web.UI.WebControls.PlaceHolder phRegCodeActivation;
    protected global::System.Web.UI.WebControls.PlaceHolder phTrialExpired;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.Label status;
    protected global::System.Web.UI.WebControls.Label LblError;

    protected void Page_Load(object sender, EventArgs e)
    {
        Log.LogTypes = Log.GetLogTypes();

        PageTitle = "CardioLog Lite Activation";
        BtnActivate.Text = "Activate";
        ManualActivationUrl = GlobalSettings.Get("License", "ManualActivationUrl");
        status.Visible = false;
        LblError.Text = string.Empty;

        bool isInvalidLicense = false;
        // test=invalid-license forces the invalid-license view even when the license is valid.
        if (Request.Params["test"] != null && Request.Params["test"].ToString() == "invalid-license")
        {
            isInvalidLicense = true;
        }

        if (!ProductFeatures.IsValidProductLicense || isInvalidLicense)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Invalid product license.");
            }

            // The activation panel is hidden in this branch, so the code boxes are neither
            // prefilled nor switched to fast mode.
            LicenseInfo licinfo = new LicenseInfo();
            phTrialExpired.Visible = true;
            phRegCodeActivation.Visible = false;
            PageTitle = "CardioLog Lite - Invalid License";
            licAdminPath = licinfo.LicAdminExePath;
        }
        else
        {
            // Prefill only on first load, so on postback the boxes keep what the user typed, which
            // the activation methods then read.
            if (!Page.IsPostBack)
            {
                populateCodeBoxes();
            }

            // Fast mode?
            if (Request.Params["fast"] != null && Request.Params["fast"].ToString() == "1")
            {
                // fast=1 reveals the three single-box inputs. activateOnline and activateManual
                // test these Visible flags to decide which inputs to read.
                TxtAC100.Visible = true;
                TxtAC101.Visible = true;
                TxtAC102.Visible = true;
            }
        }
    }

    // Load the current code
    private void populateCodeBoxes()
    {
        // The stored code is cut into four-character groups at offsets 0, 5, 10 and so on up to
        // 35. This needs at least 39 characters: a code like AAAA-BBBB-...-HHHH puts AAAA into
        // TxtAC1 and TxtAC11 and HHHH into TxtAC8 and TxtAC18.
        string regcode = Registration.GetRegistrationCode();
        // The admin code fills only the first online box; the manual boxes stay empty.
        if (regcode == Registration.AdminCode)
        {
            TxtAC1.Text = regcode.Substring(0, 4);
        }
        else if (Registration.IsValidRegistrationCode(regcode))
        {
            // A valid code is copied into both box sets so either method starts prefilled. A code
            // that is neither admin nor valid leaves every box empty.
            TxtAC1.Text = regcode.Substring(0, 4);
            TxtAC11.Text = regcode.Substring(0, 4);

            TxtAC2.Text = regcode.Substring(5, 4);
            TxtAC12.Text = regcode.Substring(5, 4);

            TxtAC3.Text = regcode.Substring(10, 4);
            TxtAC13.Text = regcode.Substring(10, 4);

            TxtAC4.Text = regcode.Substring(15, 4);
            TxtAC14.Text = regcode.Substring(15, 4);

            TxtAC5.Text = regcode.Substring(20, 4);
            TxtAC15.Text = regcode.Substring(20, 4);

            TxtAC6.Text = regcode.Substring(25, 4);
            TxtAC16.Text = regcode.Substring(25, 4);

            TxtAC7.Text = regcode.Substring(30, 4);
            TxtAC17.Text = regcode.Substring(30, 4);

            TxtAC8.Text = regcode.Substring(35, 4);
            TxtAC18.Text = regcode.Substring(35, 4);
        }
    }

    // Validate the registration code
    protected void ValidateRegCode(object sender, EventArgs e)
    {
        // Update Check Updates
        if (CbGetUpdates.Checked)
        {
            // The check-updates setting is written as 1 or 0 before activation is tried, so it is
            // saved even if the code is then rejected.
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Updating the Check-Updates settings to TRUE.");
            }
            GlobalSettings.Set("CardioLog", "CheckUpdates", "1");
        }
        else
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Updating the Check-Updates settings to FALSE.");
            }
            GlobalSettings.Set("CardioLog", "CheckUpdates", "0");
        }

        // Online
        if (RbOnline.Checked)
        {
            // Online wins if both radios report checked. With neither checked, only the setting
            // above is saved.
            activateOnline();
        }
        else if (RbManual.Checked)
        {
            activateManual();
        }
    }

    private void activateManual()
    {
        string regcode;
        string mancode;
        // The single boxes are used only when both are visible. Otherwise each code is rebuilt
        // from eight boxes joined with dashes, so eight four-character groups give the same
        // 39-character shape that populateCodeBoxes splits.
        if (TxtAC101.Visible && TxtAC102.Visible)
        {
            regcode = TxtAC101.Text;
            mancode = TxtAC102.Text;
        }
        else
        {
            regcode = TxtAC11.Text + "-" + TxtAC12.Text + "-" + TxtAC13.Text + "-" + TxtAC14.Text + "-" + TxtAC15.Text + "-" + TxtAC16.Text + "-" + TxtAC17.Text + "-" + TxtAC18.Text;
            mancode = TxtAC21.Text + "-" + TxtAC22.Text + "-" + TxtAC23.Text + "-" + TxtAC24.Text + "-" + TxtAC25.Text + "-" + TxtAC26.Text + "-" + TxtAC27.Text + "-" + TxtAC28.Text;
        }

        // Is valid?
        if (Registration.IsValidManualCode(regcode, mancode))
        {
            // Save code
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Valid registration and manual code. Updating the registration code.");
            }
            // The registration code, not the manual code, is stored. Response.Redirect then ends
            // the request, so the Toggle assignment below takes effect only after a rejected code.
            Registration.SetRegistrationCode(regcode);

            // Go to DEFAULT
            Response.Redirect("/CardioLogLite/default.aspx");
        }
        else
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Invalid registration and/or manual code.");
            }
            string error = Localization.getText("$Invalid activation and/or manual code$") + ". " +
                    Localization.getText("$Contact$") + " <a class=\"prefsLink\" target=\"_blank\" href=\"http://www.vendor.example/support/\" >" + Localization.getText("$Dordalio Support$") + "</a> " + Localization.getText("$for assistance$") + ".";

            // The message contains a link, so it is assigned to the label as HTML.
            LblError.Text = error;
        }

        // Tells the page script to reopen the manual section after the postback.
        Toggle = "showManual();";
    }

    private void activateOnline()
    {
        if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
        {
            Util.WriteLog("Online activation.");
        }
        // Read here, so the markup receives it only after an online attempt.
        ClientInternetConnectionUrl = GlobalSettings.Get("License", "ClientInternetConnectionUrl");

        //Validate RegCode via iFrame
        string regcode;
        // Fast mode reads the single box; otherwise the eight groups are dash-joined as in
        // activateManual.
        if (TxtAC100.Visible)
        {
            regcode = TxtAC100.Text;
        }
        else
        {
            regcode = TxtAC1.Text + "-" + TxtAC2.Text + "-" + TxtAC3.Text + "-" + TxtAC4.Text + "-" + TxtAC5.Text + "-" + TxtAC6.Text + "-" + TxtAC7.Text + "-" + TxtAC8.Text;
        }

        // Is valid format?
        if (Registration.IsValidRegistrationCode(regcode))
        {
            // Check if Admin code
            if (regcode == Registration.AdminCode)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Updating Admin registration code.");
                }
                // The admin code is stored directly, with no remote check, and the browser goes to
                // the default page.
                Registration.SetRegistrationCode(regcode);

                // Go to DEFAULT
                this.Response.Redirect("/CardioLogLite/default.aspx");
            }
            else
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Creating the Validate Reg Code iframe.");
                }
                
                // Show status
                status.Visible = true;
                // The status label shows a connecting message while the hidden iframe loads.
                status.Text = Localization.getText("$Connecting$") + "...";

                // Add the iFrame
                string url = GlobalSettings.Get("License", "ValidateRegCodeUrl") + "&r=" + regcode;
                // The code is appended unencoded after &r=, so the configured ValidateRegCodeUrl
                // must already carry a query string. ValidateRegCode.aspx accepts only referrers
                // that start with this same URL.
                StringBuilder html = new StringBuilder();
                html.Append("<iframe style='display:none' src='");
                html.Append(url);
                html.Append("'></iframe>");
                this.ValidateRegCodeHTML = html.ToString();
            }
        }
        else
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Debug))
            {
                Util.WriteLog("Invalid registration code.");
            }
            string error = Localization.getText("$Invalid activation code$") + ". " +
                    Localization.getText("$Contact$") + " <a class=\"prefsLink\" target=\"_blank\" href=\"http://www.vendor.example/support/\" >" + Localization.getText("$Dordalio Support$") + "</a> " + Localization.getText("$for assistance$") + ".";

            // Only a code failing the format check lands here; a code rejected remotely is
            // reported through ValidateRegCode.aspx instead.
            LblError.Text = error;
        }

        // Cleared so the page does not open the manual section after an online attempt.
        Toggle = string.Empty;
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
