using System;

    /// <summary>
    /// 'Page Load' the processing of Step1.
    /// Displaying of wizard's parameter variables used in Step1's 'Page Load'.
    ///</summary>
    public partial class Configuration_Step1 : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The cancel button is shown only when the wizard is opened with force=0.
            btnCancel.Style["display"] = (Request.Params["force"] == "0" ? "block" : "none");                       
        }
    }
