using System;
using System.Xml;

namespace CardioLog.API
{
	/// <summary>
	/// Checks that a control's prefs are well-formed XML.
	/// </summary>
	public class XMLValidator
	{
		/// <summary>
		/// True for well-formed XML; otherwise throws the parser's error.
		/// </summary>
		public bool IsXmlValid(string xml)
		{
			new XmlDocument().LoadXml(xml);
			return true;
		}
	}
}
