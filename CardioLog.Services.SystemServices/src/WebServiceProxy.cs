/*
 * Calls a SOAP web method over HTTP and returns the inner XML of its "<method>Result" element. The
 * constructor downloads the service's WSDL, strips known namespace prefixes, cuts out the <types>
 * section and turns the method's schema elements into a "name=[index]" string kept in
 * m_requestFormat, so construction alone makes a network request and can throw. CallWebMethod
 * posts a fixed envelope whose body is an empty element named after the method, using the timeout
 * given to the constructor.
 */
using System;
using System.Web;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Caching;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;

namespace CardioLog.Services.SystemServices
{
	public class WebServiceProxy
	{
		public WebServiceProxy(string webServiceURI, string webMethodName, int timeout)
		{
			m_webServiceURI = webServiceURI;
			m_webMethodName = webMethodName;
            this.m_webServiceTimeout = timeout;

			// The key joins URI and method name, such as "svc.asmx/GetCategories".
			string key = m_webServiceURI + "/" + m_webMethodName;
			
			if(m_webServiceWebMethodRequestFormats.ContainsKey(key))
			{
				m_requestFormat = (string)m_webServiceWebMethodRequestFormats[key];
				return;
			}

			// Exceptions from the WSDL download or parsing leave the constructor.
			m_requestFormat = GetRequestFormat();
			m_webServiceWebMethodRequestFormats.Add(key, m_requestFormat);
			
		}

			#region web service invocation logic

		internal string CallWebMethod(params object[] parameters)
		{
			// The body is a self-closing element named after the method in the default namespace,
			// with no child elements.
			string requestTemplateString = "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + m_webMethodName + " xmlns=\"http://tempuri.org/\" /></soap:Body></soap:Envelope>"; 

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_webServiceURI);
			// The SOAPAction header is the same namespace followed by the method name, matching
			// the element in the body.
			request.Headers.Add("SOAPAction", "http://tempuri.org/" + m_webMethodName);
      
			request.Method = "POST";
			request.KeepAlive = false;
			request.ContentType = "text/xml; charset=utf-8";
			request.ContentLength = requestTemplateString.Length;
            request.Timeout = m_webServiceTimeout;

			HttpWebResponse response = null;
			string responseString = string.Empty;

		
			try
			{
		
				using(StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					streamWriter.Write(requestTemplateString);
					streamWriter.Close();
				}
				
				response = (HttpWebResponse)request.GetResponse();
				Stream stream = response.GetResponseStream();
				Encoding responseEncoding = Encoding.GetEncoding("utf-8");
				StreamReader streamReader = new StreamReader(stream, responseEncoding);
				responseString = streamReader.ReadToEnd();
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.LoadXml(responseString);
				// The result is found by tag name anywhere in the response: for GetCategories it
				// is GetCategoriesResult, and its inner markup is returned with escapes intact.
				XmlNodeList returnNodes = document.GetElementsByTagName(m_webMethodName + "Result");
				// A void method's response has no "<method>Result" element; it returns an empty string.
				responseString = returnNodes.Count > 0 ? returnNodes[0].InnerXml : string.Empty;
				streamReader.Close();
				
			
				return responseString;
			}
			catch(System.Net.WebException webException)
			{
				// Only a WebException is rewrapped, with its details formatted as an XML-like
				// string inside the message; other exceptions, such as an XmlException from
				// LoadXml, propagate unchanged.
				responseString = String.Format
					("<?xml version=\"1.0\" encoding=\"utf-8\"?><Exception><{0}Error>{1}<InnerException>{2}</InnerException></{0}Error></Exception>",
					m_webMethodName,
					webException.ToString(), 
					(webException.InnerException != null) ? webException.InnerException.ToString() : string.Empty);

				throw new ApplicationException("Web service " + m_webServiceURI + " : " + m_webMethodName + " returned an error: " + responseString);
			}
            		
		}

		/// <summary>
		/// process the wsdl of the service and build a request
		/// format
		/// </summary>
		private string GetRequestFormat()
		{
			// The path works only because prefixes were stripped: "<s:element name=...>" now reads
			// "<element name=...>" under "/types/schema".
			string xpath = String.Format("/types/schema/element[@name=\"{0}\"]/*", m_webMethodName);
			string xmlFragment = GetWSDLForWebMethod();
            
			// No matching <types> section yields an empty format string.
			if(xmlFragment == "")
			{
				return "";
			}

			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(xmlFragment);
			XmlNode parameterInformationNodeReference = document.SelectSingleNode(xpath);
			// Parameters are the element children of the method's sequence.
			XmlNodeList parameterInformationNodes = parameterInformationNodeReference.SelectNodes("sequence/element");
			
			return BuildRequestFormatFromNodeList(parameterInformationNodes);
		}

		/// <summary>
		/// process a list of xml nodes and use them to
		/// create a request format
		/// </summary>
		private string BuildRequestFormatFromNodeList(XmlNodeList parameterInformationNodes)
		{
			StringBuilder requestFormatBuilder = new StringBuilder();
			
			for(int i = 0;i<parameterInformationNodes.Count;i++)
			{
				// Parameters named "a" and "b" give "a=[0]&b=[1]"; one parameter gives "a=[0]";
				// none gives an empty string.
				requestFormatBuilder.Append(
					String.Format
					(
						"{0}=[{1}]", 
						parameterInformationNodes[i].Attributes["name"].Value, 
						i
					) +
					((i < parameterInformationNodes.Count - 1) && (parameterInformationNodes.Count > 1) ? "&" : string.Empty)
				);
			}

			return requestFormatBuilder.ToString();
		}

		/// <summary>
		/// download the wsdl of the web service and
		/// extract its type information
		/// </summary>
		private string GetWSDLForWebMethod()
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_webServiceURI + "?WSDL");
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			Stream dataStream = response.GetResponseStream();
			StreamReader reader = new StreamReader(dataStream);
			string responseData = reader.ReadToEnd();
			
			reader.Close();
			
			return ExtractTypesXmlFragment(responseData);
		}

		/// <summary>
		/// remove the allowed name spaces from the
		/// wsdl and use a regular expression to exract
		/// the type information part of the xml
		/// </summary>
		private string ExtractTypesXmlFragment (string wsdl)
		{
			ArrayList allowedNameSpaces = new ArrayList();
			
			allowedNameSpaces.Add("http:");
			allowedNameSpaces.Add("mime:");
			allowedNameSpaces.Add("s:");
			allowedNameSpaces.Add("soap:");
			allowedNameSpaces.Add("soapenc:");
			allowedNameSpaces.Add("tm:");

			for(int i=0;i<allowedNameSpaces.Count;i++)
			{
				wsdl = wsdl.Replace((string)allowedNameSpaces[i], string.Empty);
			}

			// The match runs from "<types>" to "</types>" only if everything between uses the
			// listed characters; otherwise Groups[0].Value is empty.
			Match xmlSchemaMatch = Regex.Match(wsdl, "<types>[\\s\\n\\r=\"<>a-zA-Z0-9.\\.:/\\w\\d%]+</types>");
			
			return xmlSchemaMatch.Groups[0].Value;
		}


		/// <summary>
		/// create a byte[] to be send in the request to 
		/// the web service
		/// </summary>
	    private byte[] CreateHttpRequestData(object[] parameters)
		{
			byte[] returnValue = new byte[parameters.Length];

			for(int i=0;i<parameters.Length;i++)
			{
				// Convert.ToByte makes one byte per parameter and throws OverflowException for
				// values outside 0 to 255.
				returnValue[i] = Convert.ToByte(parameters[i]);
			}

			return returnValue;
		}
		#endregion

		#region private fields
		private string m_requestFormat = string.Empty;
		private string m_webServiceURI = string.Empty;
		private string m_webMethodName = string.Empty;
		/// <summary>
		/// Maps a "URI/method" key to its computed request format.
		/// </summary>
		private Hashtable m_webServiceWebMethodRequestFormats = new Hashtable();
        /// <summary>
        /// The constructor always overwrites this default with its timeout argument.
        /// </summary>
        private int m_webServiceTimeout = 14400000;
		#endregion
	}
}
