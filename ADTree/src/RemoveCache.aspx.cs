/*
 * Removes entries from the application cache: every entry when the request has no key parameter,
 * otherwise only the entry with that key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;


using Collections = System.Collections;
using Configuration = System.Configuration;
using Data = System.Data;
using Diag = System.Diagnostics;


public partial class RemoveCache : System.Web.UI.Page
{

    protected void Page_Load(object sender, System.EventArgs e)
    {
        if (string.IsNullOrEmpty(Request.Params["key"]))
        {
            // All keys are copied first, so no entry is removed while the cache enumerator is
            // still in use.
            List<string> keys = new List<string>();

            System.Collections.IDictionaryEnumerator Enumerator = Cache.GetEnumerator();
            while (Enumerator.MoveNext())
                keys.Add(Enumerator.Key.ToString());

            for (int i = 0; i < keys.Count; i++)
                Cache.Remove(keys[i]);

        }
        else
        {
            string cache_key = Request.Params["key"];
            Cache.Remove(cache_key);
        }
    }
}
