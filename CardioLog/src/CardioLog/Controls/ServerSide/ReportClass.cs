/*
 * Builds the markup for a report control. Init takes the frequency (default 1000), title and
 * subtitle from settings and sets Call to the query "type=0&id=<Id>". Draw writes a
 * CARDIOLOG:REPORT element. When Data is non-empty, Draw follows it with an xml data island whose
 * onreadystatechange calls handleReportData with the control's Id.
 */
using System;
using CardioLog.API;

namespace CardioLog.Controls.ServerSide
{
	public class ReportClass:ServerControlClass
	{
		public string type = string.Empty;

		public ReportClass()
		{
		}

		public override void Init()
		{
			Freq = Convert.ToInt32(GetValue("freq", "1000"));
			Title = GetValue("title", "");
			Subtitle = GetValue("subtitle", "");
			Call = "type=0&id=" + Id;
		}
		
		public override string Draw()
		{
			// The liquid attribute is written only when Liquid is true, so its value is always the
			// bool's text "True".
			string draw =
				"<CARDIOLOG:REPORT id='report_" + Id + "' cid='" + Id + "' sortable='true' dir='RTL' sizeState='" + State + "' " + (Liquid?"liquid='" + Liquid + "'":"") + " imagesPath='" + ImagesPath + "table/' stylesPath='" + StylesPath + "'>\n"+
				"<CARDIOLOG:Prefs>" + GetPreferences() + "</CARDIOLOG:Prefs>\n"+
				"</CARDIOLOG:REPORT>\n";

			if (!Data.Equals(string.Empty))
				draw += "<xml id='reportData_" + Id + "' onreadystatechange='handleReportData(" + Id + ");'>" + Data + "</xml>";
			return draw;
		}

		public override string GetDefaultPreferences()
		{
			return "<prefs><title></title><subtitle/><type>1</type><animation>0</animation></prefs>";
		}
	}
}
