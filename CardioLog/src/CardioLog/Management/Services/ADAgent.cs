namespace CardioLog.Management.Services
{
	/// <summary>
	/// Summary description for ADAgent.
	/// </summary>
	public abstract class ADAgent : System.Web.UI.UserControl
	{
		/// <summary>
		/// Each implementation returns the service id of its property page.
		/// </summary>
		public abstract int serviceId			//property page service id
		{
			get;set;
		}


		public abstract bool updateParams();	//updates parameter necessary to run services. Returns true if the parameter are valid and can update the services.

		/// <summary>
		/// This function is used to test the connectivity and parameters set and tell the user if the parameters are valid.
		/// </summary>
		/// <returns></returns>
		public abstract string testParams();
	}
}
