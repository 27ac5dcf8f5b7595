/*
 * Clears the application cache: with no key parameter it removes every entry, otherwise only the
 * entry named by key.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

using System.Collections.Generic;

using CardioLog.API;

public partial class RemoveCache : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(Request.Params["key"]))
        {
            // Keys are collected first and removed in a second pass, so the cache is not changed
            // while its enumerator is walking it.
            List<string> cacheKeys = new List<string>();
            System.Collections.IDictionaryEnumerator enumerator = Cache.GetEnumerator();

            while (enumerator.MoveNext())
            {
                cacheKeys.Add(enumerator.Key.ToString());
            }

            for (int i = 0; i < cacheKeys.Count; i++)
            {
                Cache.Remove(cacheKeys[i]);
            }
        }
        else
        {
            string key = Request.Params["key"];
            Cache.Remove(key);
        }
    }
}
