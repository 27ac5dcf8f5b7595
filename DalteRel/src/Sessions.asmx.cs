/*
 * Offers one web method that passes a browser session id to SQLSessionManager.Kill and returns
 * nothing.
 */
using System.Web.Services;
using CardioLog.API;


[WebService(Namespace="http://tempuri.org/")]
[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)] 
public class SQLSession : System.Web.Services.WebService
{
	[WebMethod]
	public void Kill(string browserSessionId)
	{
		SQLSessionManager.Kill(browserSessionId);
	}
}
