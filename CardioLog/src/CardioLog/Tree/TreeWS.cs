/*
 * Web service that deletes files in the configured cache directory, all of them or those whose
 * path matches a username, and renders one navigation tree branch as HTML.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Security;
using CardioLog.API;
using System.Web.SessionState;

namespace CardioLog.Tree {
    public class TreeWS : System.Web.Services.WebService
    {
        public TreeWS() {
            InitializeComponent();
        }

		[WebMethod]
		public bool Invalidate()
		{
			try {
				string cacheDirectory = ConfigurationSettings.AppSettings["cacheDirectory"];
				// The path passed to GetFiles never ends with a backslash, since TrimEnd strips
				// them all.
				if (!cacheDirectory.EndsWith("\\")) cacheDirectory += "\\";
				string[] files = Directory.GetFiles(cacheDirectory.TrimEnd('\\'));
				foreach (string file in files) {
					File.Delete(file);
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}

		[WebMethod]
		public bool InvalidateUser(string username)
		{
			try {
				string cacheDirectory = ConfigurationSettings.AppSettings["cacheDirectory"];
				if (!cacheDirectory.EndsWith("\\")) cacheDirectory += "\\";
				string[] files = Directory.GetFiles(cacheDirectory.TrimEnd('\\'));
				for (int i=0; i<files.Length; i++) {
					Match m = Regex.Match(files[i], Regex.Replace(username, "\\\\", "."), RegexOptions.IgnoreCase);
					if (m.Success)
						File.Delete(files[i]);
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}
        
		[WebMethod]
		public string GetBranch(string id, string username, string connectedUsername, string type)
		{
				// id must parse as a GUID and type as an Int16; otherwise the exception reaches
				// the caller, as nothing here catches it.
				Tree tree = new Tree(new Guid(id), username, connectedUsername, (NavigatorType)Convert.ToInt16(type));
				return tree.ToHtml();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components;
		
		/// <summary>
		///Required method for Designer support - do not modify 
		///the contents of this method with the code editor.
		///</summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
		    if(disposing && components != null) {
		        components.Dispose();
		    }
		    base.Dispose(disposing);
		}
		#endregion
    }
}
