/*
 * Shows the installed license and installs a license file uploaded by the user. On every load,
 * loadInfo builds HTML table rows into public string fields from a fresh LicenseInfo. The upload
 * handler saves the file under the install path, installs and configures it, then calls loadInfo
 * again so the rows reflect the new license. Errors are shown through LblError, and a successful
 * install sets a script in alert.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CardioLog.API.ProductLicense;
using System.IO;
using System.Text;
using CardioLog.API;
using CardioLog.API.SystemSettings;
using System.Collections;

public partial class Management_ProductLicense_default : System.Web.UI.Page
{
    public string featuresTable;
    public string productEditionAndVersion;
    public string bundlesTable;
    public string reportsTable;
    public string licAdminPath;
    public string alert;
    /// <summary>
    /// Both fallbacks are the same red "Unavailable" row, used when the edition or feature list is
    /// empty or when loadInfo fails.
    /// </summary>
    private const String PRODUCT_EDITION_UNAVAILABLE = @"<tr><td class='data'><font color='red'>Unavailable</font></td><td class='data'>&nbsp;</td></tr>";
    private const String PRODUCT_FEATURES_UNAVAILABLE = @"<tr><td class='data'><font color='red'>Unavailable</font></td><td class='data'>&nbsp;</td></tr>";


    protected void Page_Load(object sender, EventArgs e)
    {
        // Cleared on each request so an earlier error does not carry over.
        LblError.Text = string.Empty;
        loadInfo();
    }

    protected void InstallLicenseFile(object sender, EventArgs stEvtArgs)
    {
        string filePath = string.Empty;
        try
        {
            if (FU.HasFile)
            {
                try
                {
                    string spInstallPath = InstallPath.GetLocalInstallPath();
                    // Path.GetFileName drops any directory part of the client-supplied name, so
                    // the file lands in Setup Files\LicenseKeys under the local install path.
                    filePath = spInstallPath + "Setup Files\\LicenseKeys\\" + Path.GetFileName(FU.FileName);
                    FU.SaveAs(filePath);
                }
                catch (Exception e)
                {
                    LblError.Text = "ERROR: " + e.Message;
                }
            }
            else
            {
                LblError.Text = @"You have not specified a file.";
            }

            // This runs whether or not the upload step above succeeded, with filePath still empty
            // in that case. Any exception here reaches the outer catch, whose message replaces
            // LblError.
            SLPLicense.InstallLicense(filePath);

            // The order matters: install, then configure, then reload the info so the page shows
            // the new license.
            SLPLicense.ConfigureLicenses();

            loadInfo();

            // The script shows a message and reloads the top-level window location.
            alert = "<script>alert('License installed successfuly.'); document.parentWindow.parent.location = window.top.location.href;</script>";
        }
        catch (Exception e)
        {
            // Cleared so a failed install shows no success message.
            alert = string.Empty;
            LblError.Text = @"ERROR: " + e.Message;
        }
    }

    private void loadInfo()
    {
        try
        {
            LicenseInfo licenseInfo = new LicenseInfo();
            string trial = licenseInfo.IsEnterpriseTrialVersion ? "(Trial Version)" : string.Empty;

            
            if (licenseInfo.ProductEdition == string.Empty)
            {
                productEditionAndVersion = PRODUCT_EDITION_UNAVAILABLE;
            }
            else
            {
                productEditionAndVersion = licenseInfo.ProductEdition + " " + licenseInfo.ProductVersion + " " + trial;
            }


            StringBuilder sb;

            // products & token list
            if (licenseInfo.ValidFeatures.Count == 0)
            {
                featuresTable = PRODUCT_FEATURES_UNAVAILABLE;
            }
            else
            {
                sb = new StringBuilder();
                String cellTag;

                int num = 1;
                int numFeatures = licenseInfo.ValidFeatures.Count;
                // Rows are counted so the last row gets a plain td cell instead of class 'data'.
                // With three features, rows one and two use 'data' and row three does not.
                foreach (String feature in licenseInfo.ValidFeatures.Keys)
                {                    
                    cellTag = "<td class='data'>";
                    if (num == numFeatures)
                        cellTag = "<td>";

                    sb.Append("<tr>"
                        + cellTag + feature + "</td>"
                        + cellTag + "<img src='/CardioLogLite/images/tree/StatusOk.gif' /></td></tr>");
                        
                    num++;
                }
                featuresTable = sb.ToString();
            }


            // additional products

            if(licenseInfo.ProductEdition == "CardioLog Lite")
            {
                phLite.Visible = true;

                // Added before counting, so the extra bundle is included in numBundles and takes
                // part in the last-row check.
                licenseInfo.ValidBundles.Add("SharePoint Basic Analytics", null);
                sb = new StringBuilder();
                String cellTag;
                int num = 1;
                int numBundles = licenseInfo.ValidBundles.Count;
                foreach (String bundle in licenseInfo.ValidBundles.Keys)
                {
                    cellTag = "<td class='data'>";
                    if (num == numBundles)
                        cellTag = "<td>";

                    sb.Append("<tr>"
                        + cellTag + bundle.Replace("Bundles - ", "") + "</td>"
                        + cellTag + "<img src='/CardioLogLite/images/tree/StatusOk.gif' /></td></tr>");                    
                    
                    num++;
                }
                bundlesTable = sb.ToString();
                
                sb = new StringBuilder();

                // Removed before counting, so the last-row test matches the rows actually written.
                licenseInfo.ValidReports.Remove("Reports - Basic Pack");
                
                num = 1;
                numBundles = licenseInfo.ValidReports.Count;
                // The keys are copied into an ArrayList and sorted so report rows come out in
                // alphabetical order.
                ArrayList reportList = new ArrayList();
                foreach (String report in licenseInfo.ValidReports.Keys)
                {
                    reportList.Add(report);
                }
                reportList.Sort();
                foreach (String report in reportList)
                {
                    cellTag = "<td class='data'>";
                    // numBundles now holds the report count.
                    if (num == numBundles)
                        cellTag = "<td>";

                    sb.Append("<tr>"
                        + cellTag + report.Replace("Reports - ", "") + "</td>"
                        + cellTag + "<img src='/CardioLogLite/images/tree/StatusOk.gif' /></td></tr>");                    
                    
                    num++;
                }
                reportsTable = sb.ToString();
                
            }

            // admin path
            try
            {
                // This has its own try, so a failing path lookup shows red text without discarding
                // the tables already built.
                licAdminPath = "<font color='#999999'>" + licenseInfo.LicAdminExePath + "</font>";
            }
            catch
            {
                licAdminPath = "<font color='red'>Cannot find Path</font>";
            }
        }
        catch (Exception)
        {
            // Only the edition and feature fields are reset; tables built before the failure stay
            // as they are.
            productEditionAndVersion = PRODUCT_EDITION_UNAVAILABLE;
            featuresTable = PRODUCT_FEATURES_UNAVAILABLE;
        }
    }
}
