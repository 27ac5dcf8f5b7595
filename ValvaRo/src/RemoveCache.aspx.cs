/*
 * Clears the ASP.NET application cache whenever the page loads. With no "key" request parameter it
 * removes every cached entry; otherwise it removes only the entry with that key. All keys are
 * collected into a list first and removed in a second pass, so the cache is not changed while it
 * is being enumerated.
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
        protected new System.Web.Profile.DefaultProfile Profile 
        {
            get 
            {
                 return (System.Web.Profile.DefaultProfile)Context.Profile;
            }
        }

        protected new System.Web.HttpApplication ApplicationInstance
        {
            get 
            {
                 return Context.ApplicationInstance;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {

            // An empty "key" value counts as missing, so it clears the whole cache rather than
            // looking up an empty key.
            if (string.IsNullOrEmpty(Request.Params["key"]))
            {

                List<string> ItemNames = new List<string>();

                System.Collections.IDictionaryEnumerator enumerator =
                    Cache.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    ItemNames.Add(enumerator.Key.ToString());
                }

                for (int i = 0; i < ItemNames.Count; i++)
                {
                    Cache.Remove(ItemNames[i]);
                }
            }
            else
            {
                string key = Request.Params["key"];
                // A key that is not in the cache is simply not found, and nothing else is removed.
                Cache.Remove(key);
            }
        }
    }
