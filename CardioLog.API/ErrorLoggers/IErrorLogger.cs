namespace CardioLog.API.ErrorLoggers
{
	/// <summary>
	/// Where a program writes its errors and information.
	/// </summary>
	public interface IErrorLogger
	{
		void LogError(string message);
		void LogInfo(string message);
	}
}
