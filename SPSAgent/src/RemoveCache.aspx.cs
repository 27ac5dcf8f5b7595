/*
 * Clears the ASP.NET application cache on request: with no key parameter every entry is removed,
 * otherwise only the entry named by key is removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;


public partial class RemoveCache : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(Request.Params["key"]))
        {
            //Remove cache for each key
            List<string> list = new List<string>();   

            // Keys are collected first and removed in a second pass, so no entry is removed while
            // the enumerator is still walking the cache.
            IDictionaryEnumerator cacheEnumerator = Cache.GetEnumerator();

            while (cacheEnumerator.MoveNext())
            {
                list.Add(cacheEnumerator.Key.ToString());
            }

            for (int i = 0; i < list.Count; i++)
            {
                Cache.Remove(list[i]);
            }
        }
        else
        {
            String key = Request.Params["key"];
            Cache.Remove(key);
        }
    }
}
