namespace CardioLog.API
{
	/// <summary>
	/// The kind of a mail Util.SendMail sends: HTML is sent as HTML, the others as plain text.
	/// </summary>
	public enum MessageType
	{
		SimpleMessage,
		Normal,
		Medium,
		HTML
	}
}
