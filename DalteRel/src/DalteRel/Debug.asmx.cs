/*
 * Offers debugging web methods. One is a placeholder that returns an empty DataSet. The other
 * forwards a control's query string, with debugMode=true added, as a form POST to the
 * execute-control URL from appSettings, authenticating with credentials also read from
 * appSettings, and returns the response body as text.
 */
namespace DalteRel
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Web;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.IO;
	using System.Xml.Xsl;
	using System.Text.RegularExpressions;
	using System.Net;
	using System.Text;
	using System.Configuration;
    using System.Data;
    using CardioLog.API;

	public class Debug : System.Web.Services.WebService
	{
		private IContainer components = null;

		public Debug()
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
		public DataSet GetLastEvents(bool temp, int numberOfRows)
		{
			// Both arguments are ignored; callers always get a DataSet with no tables.
			return new DataSet();
		}

		[WebMethod]
		public string ExecuteControl(string parameters)
		{
		
			ASCIIEncoding encoding=new ASCIIEncoding();		
			// The regex strips everything up to and including the first '?', so "page.aspx?id=5"
			// posts "id=5&debugMode=true", while a string without '?' is posted whole. ASCII
			// encoding turns any non-ASCII character into '?'.
			byte[] postData=encoding.GetBytes(Regex.Replace(parameters, "^[^\\?]*\\?", "") + "&debugMode=true");
			HttpWebRequest request=(HttpWebRequest) WebRequest.Create(ConfigurationSettings.AppSettings["executecontrolurl"].ToString());
			request.Method = "POST";	

			NetworkCredential nc = new NetworkCredential(ConfigurationSettings.AppSettings["username"].ToString(), ConfigurationSettings.AppSettings["password"].ToString(), ConfigurationSettings.AppSettings["domain"].ToString());
			request.Credentials = nc;						
			request.ContentType="application/x-www-form-urlencoded";
			// ContentLength has to be set before GetRequestStream and has to match the number of
			// bytes written.
			request.ContentLength = postData.Length;
            
			Stream stream = request.GetRequestStream();
            
			stream.Write(postData,0,postData.Length);
			stream.Close();
        
			//Get response 
			Stream Answer = request.GetResponse().GetResponseStream(); 
			// The body is decoded as UTF-8 whatever charset the response declares.
			using (StreamReader _Answer = new   StreamReader(Answer, System.Text.Encoding.UTF8))
        		
			return (_Answer.ReadToEnd());

		}
 
	}
}
