/*
 * Builds the markup for a meter control. Init reads the refresh frequency from settings, with a
 * default of 100. Draw writes a CARDIOLOG:METER element carrying min, max, undershoot, overshoot,
 * title, an optional value, call, preferences and frequency. When Data is non-empty, the limits
 * come from an XML payload nested inside Data instead of from settings.
 */
using System;
using CardioLog.API;
using System.Xml;

namespace CardioLog.Controls.ServerSide
{
	public class MeterClass:ServerControlClass
	{
		public bool showFailed = false;
		public string period = string.Empty, type = string.Empty;

		public MeterClass()
		{
		}

		public override void Init()
		{
			// If the freq setting is not an integer, Convert.ToInt32 throws a FormatException.
			Freq = Convert.ToInt32(GetValue("freq", "100"));
		}
		
		public override string Draw()
		{
			// These configured defaults are kept only when Data is empty; a non-empty Data
			// replaces every one of them.
			string minValue = GetValue("MinValue", "0"), maxValue = GetValue("MaxValue", "100"), underShoot = GetValue("UnderShoot", "0"), overShoot = GetValue("OverShoot", "0");
			string title = Title, value = string.Empty;
			if (!Data.Equals(string.Empty))
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Data);
				// The data node's inner text is itself an XML document, so it is loaded again into
				// the same XmlDocument. If Data has no data node, SelectSingleNode returns null
				// and this line throws.
				string xmlString = doc.SelectSingleNode(".//data").InnerText;
				doc.LoadXml(xmlString);
				value = doc.SelectSingleNode(".//value") != null?doc.SelectSingleNode(".//value").InnerText:"0";
                // Missing payload nodes fall back to "0" for minvalue and value, and to "100" for
                // maxvalue. A missing overshoot or undershoot becomes an empty string, not the "0"
                // that settings give.
                minValue = doc.SelectSingleNode(".//minvalue") != null?doc.SelectSingleNode(".//minvalue").InnerText:"0";
                maxValue = doc.SelectSingleNode(".//maxvalue") != null?doc.SelectSingleNode(".//maxvalue").InnerText:"100";
                overShoot = doc.SelectSingleNode(".//overshoot") != null?doc.SelectSingleNode(".//overshoot").InnerText:"";
                underShoot = doc.SelectSingleNode(".//undershoot") != null?doc.SelectSingleNode(".//undershoot").InnerText:"";
            }
			
			return
				"<CARDIOLOG:METER id='meter_" + Id + "' cid='" + Id + "' imagesPath='" + ImagesPath + "' stylesPath='" + StylesPath + "'>\n" +
				"	<CARDIOLOG:MinValue>" + minValue + "</CARDIOLOG:MinValue>\n" +
				"	<CARDIOLOG:MaxValue>" + maxValue + "</CARDIOLOG:MaxValue>\n" +
				"	<CARDIOLOG:UnderShoot>" + underShoot + "</CARDIOLOG:UnderShoot>\n" +
				"	<CARDIOLOG:OverShoot>" + overShoot + "</CARDIOLOG:OverShoot>\n" +
				"	<CARDIOLOG:Title>" + title + "</CARDIOLOG:Title>\n" +
				(!value.Equals(string.Empty)?"	<CARDIOLOG:Value>" + value + "</CARDIOLOG:Value>\n":"") +
				"	<CARDIOLOG:Call>" + Call + "</CARDIOLOG:Call>\n" +
				"	<CARDIOLOG:Prefs>" + GetPreferences() + "</CARDIOLOG:Prefs>\n" +
				"	<CARDIOLOG:Freq>" + Freq + "</CARDIOLOG:Freq>\n"+
				"</CARDIOLOG:METER>";
		}

        public override string GetDefaultPreferences()
		{
			return "<prefs><title></title><subtitle/><type></type><animation></animation></prefs>";
		}
		
	}
}
