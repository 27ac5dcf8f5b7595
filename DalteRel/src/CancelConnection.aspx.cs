/*
 * Ends a session through SQLSessionManager.Kill, using the sid request parameter when one is given
 * and otherwise the caller's own session id.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CardioLog.API;

public partial class CancelConnection : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string sid = Request.Params["sid"] != null ? Request.Params["sid"] : Session.SessionID;
        SQLSessionManager.Kill(sid);
    }
}
