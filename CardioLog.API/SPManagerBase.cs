using System;
using System.Collections;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// The portal tree as loaded from tab_sharepoint_tree, by id and by url.
	/// </summary>
	public class SPManagerBase
	{
		#region Members

		private SharePointItem m_Root;
		private Hashtable m_ById = new Hashtable();
		private Hashtable m_ByUrl = new Hashtable(StringComparer.OrdinalIgnoreCase);

		#endregion

		/// <summary>
		/// Loads the tree; its root is the item without a parent.
		/// </summary>
		public SPManagerBase()
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT id, parentId, url, title, name, entityType, template, isDeleted FROM tab_sharepoint_tree").Tables[0];
			foreach (DataRow row in table.Rows)
			{
				SharePointItem item = new SharePointItem(row);
				m_ById[item.Id] = item;
				if (!item.IsDeleted || !m_ByUrl.ContainsKey(item.Url))
					m_ByUrl[item.Url] = item;
			}
			foreach (SharePointItem item in m_ById.Values)
			{
				SharePointItem parent = (SharePointItem)m_ById[item.ParentId];
				if (parent != null)
					parent.AddChild(item);
				else if (item.ParentId == Guid.Empty)
					m_Root = item;
			}
		}

		#region Props

		public SharePointItem Root
		{
			get { return m_Root; }
		}

		/// <summary>
		/// The item with the url (case-insensitive), null when there is none.
		/// </summary>
		public SharePointItem this[string url]
		{
			get { return (SharePointItem)m_ByUrl[url]; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The item with the id, null when there is none.
		/// </summary>
		public SharePointItem Object(Guid id)
		{
			return (SharePointItem)m_ById[id];
		}

		/// <summary>
		/// The items whose friendly name (searchOn "friendlyname") or url (searchOn "url") equals the term (exact) or
		/// contains it, ignoring case; the hidden root is left out, and deleted items unless includeDeleted. The fourth
		/// argument (always true at its callers) is not used.
		/// </summary>
		public ArrayList Search(string term, bool exact, string searchOn, bool reserved, bool includeDeleted)
		{
			ArrayList results = new ArrayList();
			term = term.ToLower();
			foreach (SharePointItem item in m_ById.Values)
			{
				if (item.Hidden || (item.IsDeleted && !includeDeleted))
					continue;
				string value = (string.Compare(searchOn, "url", true) == 0 ? item.Url : item.FriendlyName).ToLower();
				if (exact ? value == term : value.IndexOf(term) > -1)
					results.Add(item);
			}
			return results;
		}

		#endregion
	}
}
