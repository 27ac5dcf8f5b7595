/*
 * Looks up the SharePoint item for a URL through Util.SPManager and returns the published
 * templates for its entity type as one string. Each template is added as 'EntityId','title'; and
 * the title is pulled from the template's Prefs XML. Any failure returns null instead of an
 * exception.
 */
namespace DalteRio.Reports
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
	using System.Text;
	using CardioLog.API;

	public class contextBasedReportWS : System.Web.Services.WebService
	{
		private IContainer components = null;

		public contextBasedReportWS()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        [WebMethod]
        public string getPublishedTemplates(string url)
        {
            try
            {
				SharePointItem si = Util.SPManager[url];
				EntityType et = si.Type;

				StringBuilder sb = new StringBuilder();
				DataTable dt = CLPage.GetPublishedTemplates(et);
				DataRow[] templates = dt.Select();

				for (int i = 0; i < templates.Length; i++)
				{
					// For EntityId 4 whose Prefs has the title Home, this appends '4','Home'; so
					// the result is a run of such pairs with no separator beyond the semicolon.
					sb.AppendFormat("'" + templates[i]["EntityId"] + "','" + this.getTemplateName(templates[i]["Prefs"].ToString()) + "';");
					
				}
		
				return sb.ToString();	
            }
            catch (Exception)
            {
				return null;                
            }
        }
		private string getTemplateName(string prefs)
		{
			// The pattern must match the whole string. Without RegexOptions.Singleline, '.' does
			// not cross newlines, so a Prefs value that spans several lines comes back unchanged.
			// On a match the greedy leading .* makes the result the text of the last title
			// element.
			return System.Text.RegularExpressions.Regex.Replace(prefs, "^.*<title>([^<]*)<\\/title>.*$", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}

	}
}
