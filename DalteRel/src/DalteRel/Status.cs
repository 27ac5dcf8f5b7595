/*
 * Pairs a numeric error code with a reason text, and offers a parameterless constructor and
 * settable properties so either value can be filled in later.
 */
namespace DalteRel
{
	public class Status
	{
		private int errorCode;				
		private string reason;

		public Status()
		{
		}

		public Status(int code, string reason)
		{
			this.errorCode = code;	
			this.reason = reason;
		}

		public int ErrorCode
		{
			get
			{
				return errorCode;			
			}
			set
			{
				errorCode = value;
			}
		}	

		public string Reason
		{
			get
			{
				return reason;
			}
			set
			{
				reason = value;
			}
		}
	}
}
