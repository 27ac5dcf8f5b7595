/*
 * Empty code-behind; the page only declares that it needs session state.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

public partial class Management_intro : System.Web.UI.Page,IRequiresSessionState
{
    protected void Page_Load(object sender, EventArgs e)
    {
        
    }
}
