namespace CardioLog.Controls.ServerSide
{
	/// <summary>
	/// Summary description for Report.
	/// </summary>
	public abstract class Report : ServerControl
	{
	}
}
