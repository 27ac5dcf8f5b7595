/*
 * Abstract user control whose subclasses must supply a service id, a parameter update and a
 * numeric string check.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;


namespace CardioLog.Management.Services
{
	public abstract class OffsiteAgent : System.Web.UI.UserControl
	{
		public abstract int serviceId {
			get; set;
		}
		
		public abstract bool updateParams() ;

		public abstract bool isNumeric(string strNum) ;
	}
}
