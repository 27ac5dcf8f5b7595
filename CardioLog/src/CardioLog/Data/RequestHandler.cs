/*
 * Turns a request XML string into a list of Call objects: the constructor escapes stray
 * ampersands, loads the document, wraps every call element at any depth and keeps only those
 * reporting Ready.
 */
using System;
using System.Collections;
using System.Xml;
using System.Web;
using System.Text.RegularExpressions;

namespace CardioLog.Data {
	public class RequestHandler {

		public enum RequestType {
			Export,
			Data
		}

		RequestType type;
		XmlDocument xmlObj;
		string xml = string.Empty;
		string username = string.Empty;
		Guid entityId = Guid.Empty;
		int treeType = int.MinValue;
		ArrayList calls = new ArrayList();

		public RequestHandler(string xml, string username, Guid entityId, int treeType, bool catchErrors) {
			this.xml = xml;
			this.username = username;
			this.entityId = entityId;
			this.treeType = treeType;
			
			xmlObj = new XmlDocument();
			// Each & followed by a character outside "(amp;)" becomes &amp;, e.g. "a&b" turns into
			// "a&amp;b".
			xmlObj.LoadXml(Regex.Replace(this.xml, "\\&([^(amp;)])", "&amp;$1"));

			XmlNodeList callsXml = xmlObj.SelectNodes(".//call");
			for (int i=0; i<callsXml.Count; i++)
			{
				Call call = new Call(callsXml[i], catchErrors);
				if (call.Ready)
				{
					this.Calls.Add(call);
				}
			}
		}

		public ArrayList Calls {
			get { return this.calls; }
		}

		public RequestType Type {
			get { return this.type; }
			set { this.type = value; }
		}

	}
}
