/*
 * Produces the HTML list items for the children of one node in a shared or personal navigation
 * tree, chosen by node id and navigator type. ToHtml first reads a file in the configured
 * cacheDirectory named after the connected user, the type and the id; any failure there falls back
 * to Get. Get loads the node through SPManager or the user's VTManager and renders each child,
 * ordered by NameComparer, as a collapsed branch or a leaf. It stores the markup in html and, when
 * caching is on and children were obtained, writes it to that same file.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Configuration;
using System.Web;
using CardioLog.API;

namespace CardioLog.Tree
{
	/// <summary>
	/// Summary description for Tree.
	/// </summary>
	public class Tree
	{
		private Guid id;
		/// <summary>
		/// Markup from the last ToHtml or Get; ToHtml returns it on both its paths.
		/// </summary>
		private string html;
		private string username;
		private string connectedUsername;
		private NavigatorType type;
		/// <summary>
		/// Defaults to true, so the four-argument constructor leaves file caching on.
		/// </summary>
		private bool cached = true;

		public Tree(Guid id, string username, string connectedUsername, NavigatorType type, Boolean cached)
		{
            this.id = id;
            this.username = username;
            this.connectedUsername = connectedUsername;
            this.type = type;
            this.cached = cached;
		}

		public Tree(Guid id, string username, string connectedUsername, NavigatorType type)
		{
			this.id = id;
			this.username = username;
			this.connectedUsername = connectedUsername;
			this.type = type;
		}


		public string ToHtml()
		{
			// The setting is required: a missing key gives null, and EndsWith throws before the
			// try is reached.
			string cacheDirectory = ConfigurationManager.AppSettings["cacheDirectory"];
			if(!cacheDirectory.EndsWith("\\"))
				cacheDirectory += "\\";
			try
			{
				// Backslashes in the user name become dots, so DOM\bob with type value 1 reads
				// DOM.bob-1, then the id and .html.
				StreamReader sr = new StreamReader(cacheDirectory + Regex.Replace(connectedUsername, "\\\\", ".") + "-" + ((int)type) + id + ".html");
				html = sr.ReadToEnd();
				sr.Close();
				return html;
			}
			catch(Exception)
			{
				// Any read failure, such as a missing file, rebuilds the markup; the cached flag
				// is not checked on this read path.
				Get();
				return html;
			}
		}

        public void Get()
        {
            StringBuilder sb = new StringBuilder();
            SharePointItem node = null;
            // Any other navigator type leaves node null, which ends in the no-children path below.
            switch (this.type)
            {
                case NavigatorType.Shared:

                    node = Util.SPManager.Object(this.id);
                    break;

                case NavigatorType.Personal:
                    // Personal trees resolve the node through a manager built from both user
                    // names.
                    VTManager vtManager = Util.VTManager(this.username, this.connectedUsername);
                    node = vtManager[this.id];
                    break;
            }
            SharePointItem[] children = null;
            try
            {
                // A null node or a failing lookup is swallowed here and leaves children null,
                // which the markup and caching steps below depend on.
                children = node.ChildrenByField(new NameComparer());
            }
            catch (Exception)
            {
            }

            if (children != null)
            {
                foreach (SharePointItem child in children)
                {
                    string template = string.Empty;
                    // assign the corresponding icon for the current object
                    if (child.Template != null && child.Template != string.Empty)
                    {
                        template = child.Template;
                    }
                    else
                    {
                        template = child.Type.ToString();
                    }

                    if (this.type == NavigatorType.Personal)
                    {
                        // In personal trees a child is shown as deleted when the shared item with
                        // the same id is deleted.
                        SharePointItem realnode = Util.SPManager.Object(child.Id);
                        if (null != realnode && realnode.IsDeleted)
                        {
                            child.IsDeleted = true;
                        }
                    }
                    // branch code
                    int childrenCount = child.ChildrenCount; // child.ChildrenCount
                    // Branches get an expand icon wired to tl with the child id and a label with
                    // the child count; leaves get a blank spacer. Both carry a hidden ul with a
                    // Please wait placeholder, whose id is ul, the type value and the child id.
                    if (childrenCount > 0)
                    {
                        // Format slots: {0} child id, {1} label with count, {3} type value, {4} id
                        // text, {5} encoded URL, {6} encoded name.
                        sb.AppendFormat("<li"
                            + (child.IsDeleted ? " type='deleted'" : (" type='" + child.Type.ToString() + "'"))
                            + "><nobr url='{5}' oid='{4}' name='{6}' id='a" + ((int)type) + child.Id + "' "
                            + (child.IsDeleted ? " class='deleted'" : "")
                            + " deleted='" + child.IsDeleted.ToString().ToLower() + "'"
                            + " ondblclick='s()' onclick='c()' oncontextmenu='cm()' state='0'><img onclick='tl(this.parentElement, \"{0}\")' src='/CardioLogLite/images/tree/expand.gif' align='absmiddle'> <img onclick='ic()' onerror='this.src=\"/CardioLogLite/images/tree/blank.gif\"' src='/CardioLogLite/images/tree/" + Encode(template) + ".gif' align='absmiddle'> {1}</nobr><ul id='ul{3}{0}' style='display:none;'><li><nobr><img src='/CardioLogLite/images/tree/empty.gif' align='absmiddle'> <img src='/CardioLogLite/images/tree/wait.gif' align='absmiddle'> Please wait...</nobr></li></ul></li>",
                            child.Id,
                            Encode(child.FriendlyName) + " &#8206(" + childrenCount + ")",
                            child.Type,
                            (int)type,
                            child.Id.ToString(),
                            Encode(child.Url),
                            Encode(child.FriendlyName));
                    }
                    else
                    {
                        // Leaf slots follow the branch ones, except that {2} holds the encoded
                        // name and the label has no count.
                        sb.AppendFormat("<li"
                            + (child.IsDeleted ? " type='deleted'" : (" type='" + child.Type.ToString() + "'"))
                            + "><nobr url='{5}' oid='{4}' name='{2}' id='a" + ((int)type) + child.Id + "' "
                            + (child.IsDeleted ? " class='deleted'" : "")
                            + " deleted='" + child.IsDeleted.ToString().ToLower() + "'"
                            + " ondblclick='s()' onclick='c()' oncontextmenu='cm()' state='0'><img src='/CardioLogLite/images/tree/empty.gif' align='absmiddle'> <img onclick='ic()' onerror='this.src=\"/CardioLogLite/images/tree/blank.gif\"' src='/CardioLogLite/images/tree/" + Encode(template) + ".gif' align='absmiddle'> {1}</nobr><ul id='ul{3}{0}' style='display:none;'><li><nobr><img src='/CardioLogLite/images/tree/empty.gif' align='absmiddle'> <img src='/CardioLogLite/images/tree/wait.gif' align='absmiddle'> Please wait...</nobr></li></ul></li>",
                            child.Id,
                            Encode(child.FriendlyName),
                            Encode(child.FriendlyName),
                            (int)type,
                            child.Id.ToString(),
                            Encode(child.Url));
                    }
                }
            }
            else
            {
                // Without children, a visible node gets a Retrieving data placeholder with id
                // missing; a hidden or null node yields empty markup.
                if (node != null && !node.Hidden)
                    sb.AppendFormat("<li id='missing'><nobr><img src='/CardioLogLite/images/tree/empty.gif' align='absmiddle'> <img src='/CardioLogLite/images/tree/wait.gif' align='absmiddle'> Retrieving data...</nobr></li>");
            }

            this.html = sb.ToString();

            // Only a successful child lookup is cached, so placeholder output is rebuilt next
            // time; an empty child array still writes an empty file.
            if(this.cached && children != null)
            {
                string cacheDirectory = ConfigurationManager.AppSettings["cacheDirectory"];
                if(!cacheDirectory.EndsWith("\\"))
                    cacheDirectory += "\\";
                StreamWriter sw = new StreamWriter(cacheDirectory + Regex.Replace(connectedUsername, "\\\\", ".") + "-" + ((int)type) + id + ".html");
                sw.Write(html);
                sw.Close();
            }
        }

		/// <summary>
		/// Null becomes empty; single quotes are also encoded because every attribute in the
		/// generated markup is single-quoted.
		/// </summary>
		private static string Encode(string value)
		{
			if (value == null)
				return string.Empty;
			return HttpUtility.HtmlEncode(value).Replace("'", "&#39;");
		}

		public string Username
		{
			get { return username; }
			set { username = value; }
		}

		/// <summary>
		/// Changing it also changes which cache file ToHtml and Get use.
		/// </summary>
		public string ConnectedUsername
		{
			get { return connectedUsername; }
			set { connectedUsername = value; }
		}
	}
}
