/*
 * Base user control whose Object property throws on both get and set unless a subclass overrides
 * it; m_Object is available to subclasses.
 */
using System;
using System.Web.UI;

namespace CardioLog.Controls.ServerSide
{
	/// <summary>
	/// Summary description for ServerControl.
	/// </summary>
	public class ServerControl : System.Web.UI.UserControl
	{
		#region Fields
		protected ServerControlClass m_Object;
		#endregion Fields

		public virtual ServerControlClass Object
		{
			get{ throw new Exception("missing object"); }
			set { throw new Exception("missing object"); }
		}
	}
}
