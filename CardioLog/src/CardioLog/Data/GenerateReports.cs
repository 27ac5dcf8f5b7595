using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace CardioLog.Data
{
	/// <summary>
	/// Summary description for GenerateReports.
	/// </summary>
	public abstract class GenerateReports : System.Web.UI.Page
	{
	}
}
