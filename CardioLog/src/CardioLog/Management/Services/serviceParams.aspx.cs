/*
 * Hosts a service's parameter editor in a dialog window. Page_Load reads serviceId, resolves it to
 * a service name, loads the matching user control into ControlsPlaceHolder and keeps it in
 * currControl. The Save and Test buttons then switch on the same serviceName and call that
 * control's updateParams or testParams. Results reach the opener as inline script that closes the
 * window and calls dialogArguments.callback with 0 on success or with the error message. The name
 * and control are rebuilt on every request, and the click handlers run after Load, so they rely on
 * Page_Load having succeeded.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CardioLog.Management.Services
{
	public partial class serviceParams : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.PlaceHolder ControlsPlaceHolder;
		protected System.Web.UI.WebControls.LinkButton btnCancel;
		protected System.Web.UI.WebControls.LinkButton btnTest;
		/// <summary>
		/// Made visible only for ADAgent, the only service that testServiceParams actually tests.
		/// </summary>
		protected System.Web.UI.WebControls.PlaceHolder TestDiv;
		protected System.Web.UI.WebControls.LinkButton btnSave;
		protected System.Web.UI.HtmlControls.HtmlInputHidden txtServiceId;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		
		public int serviceId
		{
			get { return m_serviceId; }
			set { m_serviceId = value; }
		}

		public string serviceName
		{
			get { return m_serviceName; }
			set { m_serviceName = value; }
		}


			

		/// <summary>
		/// Holds the control loaded for this request; the save and test methods cast it back to the
		/// type that matches serviceName, so the two switches must stay in step with Page_Load.
		/// </summary>
		public Control currControl
		{
			get { return m_currControl; }
			set { m_currControl = value; }
		}

		private int m_serviceId;
		private string m_serviceName = "";
		private Control m_currControl;
#region Page members

    protected DefaultProfile   Profile  { 
              get { return (DefaultProfile)Context.Profile;}
    }
    protected HttpApplication  ApplicationInstance {
              get { return Context.ApplicationInstance; }
    }
    protected void Page_Load(object sender, System.EventArgs e)
    {
        try
        {
            // A missing id is turned into an exception so it reaches the catch block and is
            // reported through the dialog callback.
            if (Request.Params["serviceId"]==null)
            {
                throw new Exception("Missing Service Id");
            }
            // A non-numeric id makes Convert.ToInt32 throw, which is reported the same way.
            serviceId = Convert.ToInt32(Request.Params["serviceId"]);
            
            // Id 1010 is resolved through the monitoring-service setting; every other id is looked
            // up as a handler.
            if (serviceId == 1010)
            { serviceName = CardioLog.API.Util.GetMonitoringServiceName(); }
            else
            { serviceName = API.Handlers.GetHandlerNameByID(serviceId); }

            // Each known name loads its .ascx, adds it to the page and stores it in currControl.
            // This also runs on postbacks, because the control must exist again before the button
            // handlers run and read its posted values.
            switch (serviceName)
            {
                case "OMAgent":
                    OMAgent OMAgentControl;
                    OMAgentControl = (OMAgent)Page.LoadControl("OMAgent.ascx");
                    ControlsPlaceHolder.Controls.Add(OMAgentControl);
                    OMAgentControl.Visible = true;
                    currControl = OMAgentControl;

                    break;
                case "ADAgent":
                    TestDiv.Visible = true;
                    ADAgent ADAgentControl;
                    ADAgentControl = (ADAgent)Page.LoadControl("ADAgent.ascx");
                    ControlsPlaceHolder.Controls.Add(ADAgentControl);
                    ADAgentControl.Visible = true;
                    currControl = ADAgentControl;
                    break;
                case "CategoryAgent":
                    CategoryAgent CategoryAgentControl;
                    CategoryAgentControl = (CategoryAgent)Page.LoadControl("CategoryAgent.ascx");
                    ControlsPlaceHolder.Controls.Add(CategoryAgentControl);
                    CategoryAgentControl.Visible = true;
                    currControl = CategoryAgentControl;
                    break;
                case "CardioLogScheduler":
                    Scheduler SchedulerControl;
                    SchedulerControl = (Scheduler)Page.LoadControl("Scheduler.ascx");
                    ControlsPlaceHolder.Controls.Add(SchedulerControl);
                    SchedulerControl.Visible = true;
                    currControl = SchedulerControl;
                    break;
				case "OffsiteAgent":
                    OffsiteAgent OffsiteAgentControl;
					OffsiteAgentControl = (OffsiteAgent)Page.LoadControl("OffsiteAgent.ascx");
					ControlsPlaceHolder.Controls.Add(OffsiteAgentControl);
					OffsiteAgentControl.Visible = true;
					currControl = OffsiteAgentControl;
					break;

                // A name with no editor gets no control, so the window shows a message and closes
                // at once.
                default:
                    Response.Write("<script>alert('Service parameters updated successfully, please restart it for changes to take affect');self.close();</script>");
                    break;
            }
        }

        catch(Exception ex)
        {
            // JavaScriptStringEncode escapes the message so quotes in it cannot end the string
            // literal passed to the callback.
            Response.Write("<script>self.close(); if (dialogArguments.callback) dialogArguments.callback('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');</script>");
        }
			

    }

		public void updateServiceParams()
		{
			try
			{
				// Starts as true, so the default case, which has no control, still reports success
				// with callback(0) after writing its own close script.
				bool updated = true;
				switch (serviceName)
				{
					case "OMAgent":
						
						updated = ((OMAgent)currControl).updateParams();
						break;
					case "ADAgent":
						updated = ((ADAgent)currControl).updateParams();
						break;
					case "CategoryAgent":
						updated = ((CategoryAgent)currControl).updateParams();
						break;
                    case "CardioLogScheduler":
						updated= ((Scheduler)currControl).updateParams();
						break;
					case "OffsiteAgent":
						updated = ((OffsiteAgent)currControl).updateParams();
						break;
					default:
                        Response.Write("<script>self.close();</script>");
						break;
				}
				// When a control's updateParams returns false, nothing is written and the dialog
				// stays open.
				if (updated)
				{
					Response.Write("<script>self.close(); if (dialogArguments.callback) dialogArguments.callback(0);</script>");
				}	
			}
			catch (Exception e)
			{
				Response.Write("<script>self.close(); if (dialogArguments.callback) dialogArguments.callback('"+HttpUtility.JavaScriptStringEncode(e.Message)+"');</script>");
			}
		}

		public void testServiceParams()
		{
			try
			{
				// Stays empty for every service except ADAgent, so all the others report success.
				string res = "";
				switch (serviceName)
				{
					case "OMAgent":
						break;
					case "ADAgent":
						res = ((ADAgent)currControl).testParams();
						break;
					case "CategoryAgent":		 
						break;
					case "CardioLogScheduler":
						break;
					case "OffsiteAgent":
						break;
                    
                    default:

						break;
				}
				
				// A non-empty result from the control becomes the alert text.
				if (res != "") 
				{
					Response.Write("<script>alert('"+res+"');</script>");
				} 
				else 
				{
					Response.Write("<script>alert('Test finished successfully.');</script>");
				}
			}
			catch (Exception e)
			{
				Response.Write("<script>alert('"+CardioLog.API.Util.encodeJS(e.Message)+"');</script>");
			}
		}

    #region Web Form Designer generated code
    override protected void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }
        
    private void InitializeComponent()
    {    
    }
		#endregion
		#region Web Form Designer handlers
		protected void btnSave_Click(object sender, System.EventArgs e)
		{
        updateServiceParams();
		}

		protected void btnTest_Click(object sender, System.EventArgs e)
		{
        testServiceParams();
		}

		/// <summary>
		/// Closes the dialog without calling back, so the opener is not notified of any change.
		/// </summary>
		protected void btnCancel_Click(object sender, System.EventArgs e)
		{
      Response.Write("<script>self.close();</script>");
		}
		#endregion
 
#endregion


}
}
