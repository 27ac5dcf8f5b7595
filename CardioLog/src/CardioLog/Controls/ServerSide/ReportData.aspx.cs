/*
 * Backs an admin page that sets the analysis cache options, clears cached report data and deletes
 * raw usage history, and also holds the meter, meter-wrapper and report server controls. Cache
 * options are read from GlobalSettings into the form on first load and written back by Save.
 * Deleting raw data takes two steps: DeleteRawReportingData only validates and registers a client
 * ConfirmDelete call, and ConfirmDelete_Click does the delete and then clears the controls cache.
 * Each server control builds its own model object in its constructor and calls that object's Init
 * on first load through the overridable Object property.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using CardioLog.API;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

public partial class Management_ReportData_ReportData : System.Web.UI.Page,IRequiresSessionState
{


    /// <summary>
    /// Page_Load runs before postback event handlers, so clearing the message controls here means a
    /// handler's message shows for that one response only. A failure while filling the form on
    /// first load is swallowed, so the page still renders.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            try {
                populateFields();
            }
            catch {
            }
        }
        LblError.Text = string.Empty;
        LblError2.Text = string.Empty;
        JsScript.Text = string.Empty;

    }

    private void populateFields()
    {
        
        // Enable history service cache data
        bool enableCaching = false;
        // Only a stored value of 1 turns caching on: "1" checks the box, while "0" or "2" leave it
        // unchecked. A non-numeric value makes Convert.ToInt32 throw, Page_Load swallows that, and
        // the lifetime below is then not filled.
        string result = GlobalSettings.Get("CardioLog", "AnalysisCenterCacheSupport");
        if (result != "" && result != null)
        {
            enableCaching = Convert.ToInt32(result) == 1 ? true : false;
        }

        if (enableCaching) {
            chkEnableCaching.Checked = true;
        } else {
            chkEnableCaching.Checked = false;
        }

        // Life time of cache data
        result = GlobalSettings.Get("CardioLog", "AnalysisCenterCacheLifeTime");
        // A missing or empty setting leaves the textbox at its markup default.
        if (result != "" && result != null)
        {
            txtDays.Text = result;
        }
    }

    /// <summary>
    /// The caching flag is written before the lifetime is checked, so it is saved even when the
    /// lifetime is empty or not numeric and an error is shown.
    /// </summary>
    protected void Save(Object sender, EventArgs e)
    {
        try
        {
            //Enable cache data
            bool enableCaching = false;
            if (chkEnableCaching.Checked) {
                enableCaching = true;
            } else {
                enableCaching = false;
            }
            GlobalSettings.Set("CardioLog", "AnalysisCenterCacheSupport",enableCaching?"1":"0");
            
            // Cache life time in days
            if (txtDays.Text != "") {

                if (Util.IsNumeric(txtDays.Text))
                {
                    // The lifetime is stored exactly as typed once it passes Util.IsNumeric, and
                    // only this path sets the success alert.
                    GlobalSettings.Set("CardioLog", "AnalysisCenterCacheLifeTime", txtDays.Text);
                    JsScript.Text = "<script>alert('Cache settings saved successfuly.');</script>";

                }
                else {
                    LblError.Text = "Cache life time must be a number";
                }
                
            } else {
                 LblError.Text = "Required - Cache life time in days";
            }
           

        }
        catch (Exception ew)
        {
            LblError.Text = "Failed to save cache configuration. Server Response: " + ew.Message;
        }
    }

    protected void DeleteReportingDataCache(Object sender, EventArgs e)
    {
        try
        {
          // An empty string from Util.DeleteControlsCache means success; any other text is shown
          // as the error.
          string errors =  Util.DeleteControlsCache();
          if (errors != "") 
          { 
             LblError.Text = "Failed to delete cache data. Server Response: " + errors;
          }
          else
          {
               JsScript.Text = "<script>alert('Cache data deleted successfuly.');</script>";
          }

        }
        catch (Exception ew)
        {
            LblError.Text = "Failed to delete cache data. Server Response: " + ew.Message;
        }
       
    }
    /// <summary>
    /// Only validates the form. When a period is given and either lost events is checked or an item
    /// is chosen, it registers a startup script that calls the client function ConfirmDelete on
    /// render. The deletion itself is in ConfirmDelete_Click, which repeats these checks.
    /// </summary>
    protected void DeleteRawReportingData(Object sender, EventArgs e)
    {
        if (txtDateRange.Text != "")
        {
            bool isLostEvents = chkLostEvents.Checked;
            if (!isLostEvents && txtID.Value == string.Empty)
            {
                LblError2.Text = "Required - SharePoint Items";
                return;
            }


            ClientScriptManager cs = Page.ClientScript;
            cs.RegisterStartupScript(this.GetType(), "ConfirmDelete", "ConfirmDelete()", true);
        
        }
        else {
             LblError2.Text = "Required - Period";
        }
    }

    protected void ConfirmDelete_Click(Object sender, EventArgs e)
    {
        try
        {
            // The delete's scope is the root site location by default and the chosen item's
            // location when an ID is set. It becomes an empty URL whenever lost events is checked,
            // which overrides a chosen item.
            string url = Util.SPManager.Root.Location;
            bool isLostEvents = chkLostEvents.Checked;
            DateTime begin = Types.NullDateTime;
            DateTime end = Types.NullDateTime;
            if (!isLostEvents && txtID.Value == string.Empty)
            {
                LblError2.Text = "Required - SharePoint Items";
                return;
            }
            else
            {
                if (txtID.Value != string.Empty) {

                    // txtID holds the item's GUID; a value that is not a GUID throws
                    // FormatException, which is reported through LblError2.
                    SharePointItem Spi = Util.SPManager.Object(new Guid(txtID.Value));
                    url = Spi.Location;
                }

                if (isLostEvents) { url = ""; }

                if (txtDateRange.Text != "")
                {
                    //Extract begin date and  end date
                    string[] dates = txtDateRange.Text.Split('-');
                    // The period text is split on '-', and the first two parts are taken as begin
                    // and end. Text without a '-' has no second part, and the resulting exception
                    // is shown in LblError2.
                    begin = DateUtil.ConvertToGreatBritainDate(dates[0]);
                    end = DateUtil.ConvertToGreatBritainDate(dates[1]);

                    // After the delete, the controls cache is cleared so reports are rebuilt from
                    // the remaining data; the error text it returns is not checked here.
                    Util.DeleteHistoryRawData(begin, end, url, isLostEvents);

                    //Reload cache data
                    Util.DeleteControlsCache();

                    JsScript.Text = "<script>alert('History usage data deleted successfuly.');</script>";

                }
                else
                {
                    LblError2.Text = "Required - Period";
                }
            }



        }
        catch (Exception ew)
        {
            LblError2.Text = "Failed to delete raw data. Server Response: " + ew.Message;
        }
       
    }
}

  

    #region src\Control\Scripts\Controls\ServerSide\MeterWrapper.cs
namespace CardioLog.Controls.ServerSide
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	 

	/// <summary>
	/// Hosts meter user controls inside the wrapper element. createControl loads a meter from the
	/// Meters folder by name and casts it to ServerControl, so a control of another type throws
	/// InvalidCastException. It then passes the meter this wrapper's user and entity, fixed image
	/// and style paths, its instance ID and a preference string.
	/// </summary>
	public class MeterWrapper : ServerControl
	{

		protected System.Web.UI.HtmlControls.HtmlGenericControl wrapper;

 
		private ArrayList meters = new ArrayList();
		private string userName;
		private string entityId;

		/* constructor */
		public MeterWrapper()
		{
			m_Object = new MeterWrapperClass();
		}
 
		/* addMeter */
        public void AddMeter(Control control)
		{
			wrapper.Controls.Add(control);
		}

		/* createControl */
		private Control createControl(string controlName, int controlInstanceId, string prefs)
		{
            // load user control
			Control control = this.Page.LoadControl("/CardioLog/Controls/ServerSide/Meters/" + controlName + ".ascx");

			// pass params
			((ServerControl) control).Object.UserName = UserName;
			((ServerControl) control).Object.EntityId = EntityId;
			((ServerControl) control).Object.ImagesPath = "/CardioLog/Images/";
			((ServerControl) control).Object.StylesPath = "/CardioLog/Styles/";
			((ServerControl) control).Object.Id = controlInstanceId;
			((ServerControl) control).Object.SetPreferences(prefs);

			// return control
			return control;
		}

		// properties
		public string UserName
		{
			set { userName = value; }
			get { return userName; }
		}
		public string EntityId
		{
			get { return entityId; }
			set { entityId = value; }
		}

    
		public override ServerControlClass Object
		{
			get { return m_Object; }
			set { m_Object = value; }
		}




        /// <summary>
        /// Init runs on the first request only. The cast needs Object to still hold a
        /// MeterWrapperClass, so assigning another type through the setter makes it throw.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {

                ((MeterWrapperClass) Object).Init();
            }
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
	}



    /// <summary>
    /// Follows the MeterWrapper pattern with a ReportClass model: it is built in the constructor,
    /// exposed through Object and initialized on the first request only.
    /// </summary>
    public class Migrated_Report: Report
    {
        public Migrated_Report() { m_Object = new ReportClass(); }


        public override ServerControlClass Object
        {
            get { return m_Object; }
            set { m_Object = value; }
        }


        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack)
            {

                ((ReportClass) Object).Init();
            }
        }

        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {

        }


    }
}
#endregion


#region Scripts\Controls\ServerSide\Meters\Meter.cs
namespace CardioLog.Controls.ServerSide.Meters
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

		
	/// <summary>
	/// Follows the same pattern for a single meter: a MeterClass model is created in the
	/// constructor and initialized only when the page is not a postback.
	/// </summary>
	public class Meter : ServerControl
	{
		public Meter()
		{
			m_Object = new MeterClass();
		}

  


    public override ServerControlClass Object
		{
			get { return m_Object; }
			set { m_Object = value; }
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			if (!IsPostBack)
			{
      
				((MeterClass) Object).Init();
			}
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
	}
}
#endregion
