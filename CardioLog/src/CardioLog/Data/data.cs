/*
 * Abstract base page that gives derived pages a public output buffer and a hideError flag, with no
 * behavior of its own.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Xml.Xsl;
using API=CardioLog.API;
using CardioLog.Data;

namespace CardioLog.Data {
	public abstract class data : Page {
		public bool hideError;
		public StringBuilder output = new StringBuilder(String.Empty);
		
	}
}
