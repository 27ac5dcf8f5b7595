/*
 * Removes every entry from the ASP.NET application cache each time this page loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

public partial class Management_ClearAppCache : System.Web.UI.Page , IRequiresSessionState
{

    protected void Page_Load(object sender, EventArgs e)
    {
        List<string> arrCacheKeys = new List<string>();
        IDictionaryEnumerator enumerator = Cache.GetEnumerator();
        while (enumerator.MoveNext())
        {
            arrCacheKeys.Add(enumerator.Key.ToString());
        }

        //Realese all cached objects
        for (int i = 0; i < arrCacheKeys.Count; i++)
        {
            Cache.Remove(arrCacheKeys[i]);
        }
    }
}
