/*
 * Abstract user control base: subclasses expose a serviceId property and implement updateParams,
 * which returns a bool.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace CardioLog.Management.Services
{
	public abstract class Scheduler : UserControl
	{
		public abstract int serviceId { get; set; }
		public abstract bool updateParams();
	}
}
