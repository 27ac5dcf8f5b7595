/*
 * Removes one ASP.NET cache entry named by the key parameter, or every entry when key is empty or
 * missing.
 */
using System;

public class RemoveCache : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState {
	protected void Page_Load(object sender, EventArgs e) {
		if (String.IsNullOrEmpty(Request.Params["key"])) {
			// Keys are gathered first and removed afterwards so the cache is not changed while it
			// is being enumerated.
			System.Collections.Generic.List<String> keysToRemove = new System.Collections.Generic.List<String>();
			System.Collections.IDictionaryEnumerator enumerator = Cache.GetEnumerator();
			while (enumerator.MoveNext()) {
				keysToRemove.Add(enumerator.Key.ToString());
			}

			for(int i = 0; i<keysToRemove.Count; i++) {
				Cache.Remove(keysToRemove[i]);
			}
		}
		else {
			string key = Request.Params["key"];
			Cache.Remove(key);
		}
	}
}
