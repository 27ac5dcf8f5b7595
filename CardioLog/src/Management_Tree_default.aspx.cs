/*
 * Code-behind with an empty Page_Load; it only declares that the page needs session state.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

public partial class Management_Tree_default :System.Web.UI.Page,IRequiresSessionState
{
    protected void Page_Load(object sender, EventArgs e)
    {

        
    } 
}
