using System.ComponentModel;
using System.Web;
using System.Web.SessionState;

using CardioLog.API;

namespace DalteRel
{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		public Global()
		{
			InitializeComponent();
		}	

		#region Component Designer generated code 
		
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
