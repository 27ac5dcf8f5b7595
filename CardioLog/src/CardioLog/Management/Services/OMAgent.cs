/*
 * Declares the contract for controls that configure a service: a read-write service id, two ways
 * to store web-service parameters, a parameter update step, and a numeric-string check.
 */
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

namespace CardioLog.Management.Services
{
	public abstract class OMAgent : System.Web.UI.UserControl
	{

		public abstract int serviceId
		{
			get;set;
		}
		public abstract void saveWebServiceParams(string webServiceUrl, string webMethodName); 
		public abstract void saveWebServiceParams(ListItemCollection webServices);
		public abstract bool updateParams();
		public abstract bool isNumeric(string strNum);
	}
}
