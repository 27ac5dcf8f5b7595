/*
 * Serves an ASP.NET endpoint that maintains two navigation trees, the SharePoint structure and a
 * per-user virtual tree of pages, folders and reports, and returns XML or script fragments for a
 * client-side tree control. Page_Load reads the request and configuration into fields, and
 * handleAction then dispatches on the action string to a single handler. Most handlers validate
 * request parameters, change the tree, templates, services or reports through the CardioLog API,
 * and then answer with getTree or a listing method so the client can redraw the affected branch.
 * Failures are reported as a status element with id -1 carrying the exception message, instead of
 * an HTTP error.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog;
using CardioLog.Tree;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using CardioLog.API;

namespace CardioLog.Tree
{
	using CLPage = CardioLog.API.CLPage;
	using CLReport = CardioLog.API.CLReport;
	/// <summary>
	/// Holds the parsed request (action, users, tree type) in fields that Page_Load fills before
	/// any handler runs, so handlers must not be called earlier in the page lifecycle.
	/// </summary>
	public class TreeData : System.Web.UI.Page
	{
		/// <summary>
		/// Action name taken from the request; Page_Load sets it to "get" when the parameter is
		/// absent, which makes a plain request return tree nodes.
		/// </summary>
		private string action = string.Empty;
		/// <summary>
		/// User whose virtual tree is read and changed. It equals connectedUsername unless the
		/// request names another user, as in the shared "CARDIOLOG_REPORTS" tree.
		/// </summary>
		private string username = string.Empty;
		/// <summary>
		/// Windows logon of the caller, used for permission checks and as the owner of newly
		/// created reports.
		/// </summary>
		private string connectedUsername = string.Empty;
		/// <summary>
		/// Entity type name, set only for the getTemplates action; getTemplates resolves it with
		/// EntityType.Get.
		/// </summary>
		private string entityType = string.Empty;
		/// <summary>
		/// These four flags decide whether children of the matching SharePoint type are listed by
		/// getTree. Each defaults to true and can be overridden in appSettings.
		/// </summary>
		public bool showAreas = true;
		public bool showSites = true;
		public bool showLists = true;
		public bool showListItems = true;
		/// <summary>
		/// Selects which tree getTree reads from: NavigatorType.SP for the SharePoint structure,
		/// NavigatorType.VT for the user's virtual tree.
		/// </summary>
		private CardioLog.API.NavigatorType treeType;
		
		/// <summary>
		/// Fills the fields before handleAction runs. Nothing is written to the response here.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// A missing key keeps the default of true. A value other than "true" or "false",
			// compared without regard to case, makes Convert.ToBoolean throw and the page fails to
			// load.
			showAreas		= System.Configuration.ConfigurationSettings.AppSettings["TreeShowArea"] == null ? showAreas : Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["TreeShowArea"]);
			showSites		= System.Configuration.ConfigurationSettings.AppSettings["TreeShowSites"] == null ? showSites : Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["TreeShowSites"]);
			showLists		= System.Configuration.ConfigurationSettings.AppSettings["TreeShowLists"] == null ? showLists : Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["TreeShowLists"]);
			showListItems	= System.Configuration.ConfigurationSettings.AppSettings["TreeShowListItems"] == null ? showListItems : Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["TreeShowListItems"]);
		
			// Any unknown value is kept as it is and falls through to the default branch of
			// handleAction.
			action = Request.Params["action"] != null ? Request.Params["action"] : "get";
			connectedUsername = Request.ServerVariables["LOGON_USER"].ToString();
			// Request.Params lookups ignore case, so "userName" and "username" reach the same
			// value. An absent or empty value falls back to the connected user.
			username = Request.Params["userName"] != null && !Request.Params["username"].Equals(string.Empty) ? Request.Params["username"] : connectedUsername;
			// Convert.ToInt16 returns 0 for a missing parameter, and the number is cast straight
			// to NavigatorType without a range check; getTree handles only the SP and VT values.
			treeType = (CardioLog.API.NavigatorType) Convert.ToInt16(Request.Params["treeType"]);

			// Only the template list needs an entity type, and it defaults to Area when the
			// request gives none.
			if (action == "getTemplates")
			{
				entityType = Request.Params["entityType"] != null ? Request.Params["entityType"] : EntityType.Area.ToString();
			}
		}

		/// <summary>
		/// Maps the action string to one handler and returns that handler's output unchanged.
		/// Adding a new action means adding a case here; an unmatched name yields a status element
		/// with id -1.
		/// </summary>
		public string handleAction()
		{
			switch (action)
			{
				case "get":
					return getTree();
				case "add":
					return addNode();
				case "addSilent":
					return addNodeSilent();
				case "remove":
					return removeNode();
				case "edit":
					return editNode();
				case "search":
					return searchNodes();
				case "deleteTemplate":
					return deleteTemplate();
				case "publishTemplate":
					return publishTemplate();
				case "createTemplate":
					return createTemplate();
				case "getTemplates":
					return getTemplates();
				case "deleteService":
					return deleteService();
				case "createService":
					return createService();
				case "editService":
					return editService();
				case "newReport":
					return addReport();
				case "createReport":
					return createReport();
				case "createReportFromTemplate":
					return createReportFromTemplate();
				case "removeReport":
					return removeReport();
				case "removeHistoryReport":
					return removeHistoryReport();
				case "editReport":
					return editReport();
				case "copyReport":
					return copyReport();
				case "rename":
					return renameNode();
				case "permissions":
					return setPermissions();
				default:
					return "<status id='-1'>unknown action</status>";
			}
		}

		/// <summary>
		/// Returns an empty string when the license lacks the analysis center feature. Otherwise it
		/// builds a "call" document that carries a title, column preferences and a CDATA table of
		/// search hits for a grid control.
		/// </summary>
		public string searchNodes()
		{
			if (CardioLog.API.ProductLicense.ProductFeatures.IsValidAnalysisCenter)
			{
				StringBuilder xml = new StringBuilder("<call>");
				// Searching defaults to the friendly-name field. The "exact" and "deleted" flags
				// are true only for the literal text "true".
				string searchOn	= Request.Params["searchon"] != null ? Request.Params["searchOn"] : "friendlyname";
				bool exact		= Request.Params["exact"] != null && Request.Params["exact"] == "true";
				bool deleted	= Request.Params["deleted"] != null && Request.Params["deleted"] == "true";
				ArrayList results;

				// Any failure in the search, including a missing "term" parameter that makes
				// ToString throw, is swallowed and shows up as an empty result table.
				try
				{
					results	= Util.SPManager.Search(Request.Params["term"].ToString(), exact, searchOn, true, deleted);
				}
				catch(Exception)
				{
					results	= new ArrayList();
				}
			
				// The column definition is written twice, once as the document's prefs and once
				// inside the CDATA table, so both the outer reader and the grid see the same
				// columns.
				string columnProps	= "<prefs><columns><column id='id' title='Id' type='hidden' width='100' /><column id='path' title='Path' type='hidden' width='100' /><column id='title' title='Title' type='text' width='200' /><column id='url' title='Url' width='100%' type='text' sorted='true' /></columns></prefs>";
				xml.Append("<title>Search Results</title>");
				xml.Append(columnProps);
				xml.Append("<data><![CDATA[<table>");
				xml.Append(columnProps);
				xml.Append("<thead><td type='hidden' width='100' id='id'>Id</td><td type='hidden' width='100' id='path'>Path</td><td type='text' width='200' id='title'>Title</td><td type='text' width='100%' id='url'>Url</td></thead>");

				// At most 50 rows are emitted, and from, to and total all describe that capped
				// slice. For example, 120 hits give to='50' and total='50', so the client cannot
				// tell that more exist.
				int total		= results.Count > 50 ? 50 : results.Count;
				xml.Append("<tbody from='0' to='" + total + "' total='" + total + "'>");
				for (int i = 0; i < total; i++)
				{
					// Each row carries the item id, its id path joined with "*", and the title and
					// URL with "&" escaped as "&amp;" so the fragment stays well-formed inside the
					// table markup.
					xml.Append("<tr><td>" + ((SharePointItem)results[i]).Id.ToString() + "</td><td>" + ((SharePointItem)results[i]).GetIdPath("*") + "</td><td>" + Regex.Replace(((SharePointItem)results[i]).FriendlyName, "&", "&amp;") + "</td><td>" + Regex.Replace(((SharePointItem)results[i]).Url, "&", "&amp;") + "</td></tr>");
				}
				xml.Append("</tbody></table>]]></data></call>");
				return xml.ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Extracts the text of the first title element from a template's prefs XML. For
		/// "&lt;prefs&gt;&lt;title&gt;Sales&lt;/title&gt;&lt;/prefs&gt;" it returns "Sales".
		/// Because "." does not cross line breaks, prefs that span several lines or have no title
		/// element fail to match and come back unchanged.
		/// </summary>
		private string getTemplateName(string prefs)
		{
			return Regex.Replace(prefs, @"^.*<title>([^<]*)<\/title>.*$", "$1", RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Emits one createBaseTemplate JavaScript call per available template of the requested
		/// entity type, passing its id and its encoded title, for the client to evaluate and fill a
		/// base-template chooser.
		/// </summary>
		public string getTemplates()
		{
			EntityType entityType	= EntityType.Get(this.entityType);
			StringBuilder xml		= new StringBuilder();

			DataRow[] templates	= CLPage.GetAvailableTemplates(entityType).Select();
			for (int i = 0; i < templates.Length; i++)
			{
				xml.AppendFormat("createBaseTemplate('{0}', '{1}');\n",	templates[i]["EntityId"], HttpUtility.JavaScriptStringEncode(getTemplateName(templates[i]["Prefs"].ToString())));
			}
			
			return xml.ToString();
		}

		/// <summary>
		/// Lists every template of one entity type as ITEM nodes of the client tree, with URL
		/// "template" and a PUBLISH flag taken from CLPage.IsTemplatePublished. The template
		/// handlers return this after each change.
		/// </summary>
		public string getTemplatesXML(EntityType entityType)
		{
			StringBuilder xml	= new StringBuilder();

			// Filters the full template table by the type's numeric id with a DataTable select
			// expression.
			DataRow[] templates	= CLPage.Templates().Select("entityType='" + entityType.Id + "'");
			// The ITEMS header uses the entity type name as its id and reports the same count for
			// total and children, since templates have no deleted state.
			xml.AppendFormat("<ITEMS id='{0}' total='{1}' children='{1}'>", entityType.ToString(), templates.Length);
			for (int i = 0; i < templates.Length; i++)
			{
				xml.AppendFormat("<ITEM><NAME>{0}</NAME><URL>template</URL><TYPE>{1}</TYPE><BASETYPE>{1}</BASETYPE><ID>{2}</ID><PUBLISH>{3}</PUBLISH></ITEM>",
					getTemplateName(templates[i]["prefs"].ToString()),
					entityType.ToString(),
					templates[i]["EntityId"].ToString(),
					CardioLog.API.CLPage.IsTemplatePublished(new Guid(templates[i]["EntityId"].ToString()), entityType));
			}
			xml.AppendFormat("</ITEMS>");
			
			return xml.ToString();
		}

		/// <summary>
		/// Lists the configured service instances as ITEM nodes under the fixed container id 1000.
		/// Each instance loads its handler definition for the display name and id, and the empty
		/// case still returns an empty container so the client can clear the branch.
		/// </summary>
		public string getServicesXML()
		{
			StringBuilder xml	= new StringBuilder();

			HandlersInstances[] handlers = HandlersInstances.All();
			if (handlers.Length > 0)
			{
				xml.AppendFormat("<ITEMS id='1000' total='" + handlers.Length + "' children='" + handlers.Length + "'>");
				foreach (HandlersInstances h in handlers) 
				{
					Handlers handler = new Handlers(h.HandlerId);
					xml.AppendFormat("<ITEM><NAME>{0}</NAME><URL>service</URL><TYPE>service</TYPE><BASETYPE>service</BASETYPE><ID>{1}</ID></ITEM>",
						handler.HandlerFriendlyName,
						handler.HandlerId);
				}
				xml.AppendFormat("</ITEMS>");
			}
			else
			{
				xml.AppendFormat("<ITEMS id='1000' total='0' children='0'></ITEMS>");
			}

			return xml.ToString();
		}

		/// <summary>
		/// Deletes a service instance and all its parameters, then returns the refreshed service
		/// list. A failure in the deletion is reported as a status element placed before the list,
		/// while a missing id returns only a status.
		/// </summary>
		public string deleteService()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["serviceId"] == null)
				{
					throw new Exception("Missing Service Id");
				}

				string serviceId	= Request.Params["serviceId"];
				try
				{
					// The instance row is removed before its parameters. If the first call throws,
					// the parameters are left in place and the status reports the error.
					HandlersInstances.Delete(Convert.ToInt32(serviceId));
					HandlersParams.DeleteAll(Convert.ToInt32(serviceId));
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getServicesXML());
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Creates a service instance with a schedule type and an interval in milliseconds, always
		/// adding a "verbose" parameter set to "1", and then returns the service list. Non-numeric
		/// values make Convert throw, and the outer catch returns only a status.
		/// </summary>
		public string createService()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["serviceId"] == null)
				{
					throw new Exception("Missing Service Id");
				}
				if (Request.Params["scheduleType"] == null)
				{
					throw new Exception("Missing Schedule Type");
				}
				if (Request.Params["miliseconds"] == null)
				{
					throw new Exception("Missing Miliseconds");
				}

				int serviceId		= Convert.ToInt32(Request.Params["serviceId"]);
				int scheduleType	= Convert.ToInt32(Request.Params["scheduleType"]);
				long miliseconds	= Convert.ToInt64(Request.Params["miliseconds"]);

				try
				{
					HandlersInstances.New(serviceId, scheduleType, miliseconds);
					HandlersParams.New(serviceId, "verbose", "1");
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getServicesXML());
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Updates an existing instance's schedule and interval and its "verbose" parameter. On
		/// success the list is returned from inside the inner try; the statements after the catch
		/// run only after a failure and add the list behind the status element.
		/// </summary>
		public string editService()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["serviceId"] == null)
				{
					throw new Exception("Missing Service Id");
				}
				if (Request.Params["scheduleType"] == null)
				{
					throw new Exception("Missing Schedule Type");
				}
				if (Request.Params["miliseconds"] == null)
				{
					throw new Exception("Missing Miliseconds");
				}
				if (Request.Params["verbose"] == null)
				{
					throw new Exception("Missing Verbose");
				}

				int serviceId		= Convert.ToInt32(Request.Params["serviceId"]);
				int scheduleType	= Convert.ToInt32(Request.Params["scheduleType"]);
				long miliseconds	= Convert.ToInt64(Request.Params["miliseconds"]);
				string verbose		= Request.Params["verbose"];

				try
				{
					// The instance is loaded by the service id and its HandlerId is set to that
					// same id before Update.
					HandlersInstances handler = new HandlersInstances(serviceId);
					handler.HandlerId		= serviceId;
					handler.Miliseconds		= miliseconds;
					handler.ScheduleType	= scheduleType;
					handler.Update();

					HandlersParams handlerParam = new HandlersParams(serviceId, "verbose");
					handlerParam.Val	= verbose;
					handlerParam.Update();

					xml.Append(getServicesXML());
					return xml.ToString();
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getServicesXML());
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Deletes a template of the given entity type together with the context-based reports
		/// linked to its id, then returns that type's template list. The default template id is
		/// refused with a status instead of a list.
		/// </summary>
		public string deleteTemplate()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["entityType"] == null)
				{
					throw new Exception("Missing Entity Type");
				}
				if (Request.Params["templateId"] == null)
				{
					throw new Exception("Missing Template Id");
				}

				EntityType entityType	= EntityType.Get(Request.Params["entityType"]);
				string templateId		= Request.Params["templateId"];

				if (templateId == Guid.Empty.ToString())
				{
					throw new Exception("Cannot delete default template");
				}

				try
				{
                    // Dependent context-based reports are removed before the template itself. An
                    // invalid GUID makes the constructor throw here, and the inner catch reports
                    // it while still returning the list.
                    ContextBasedReports.DeleteByTemplateId(new Guid(templateId));
					CLPage.DeleteTemplate(new Guid(templateId), entityType);
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getTemplatesXML(entityType));
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Toggles a template's published state, publishing it when unpublished and unpublishing it
		/// when published, then returns the template list so the PUBLISH flags are redrawn.
		/// </summary>
		public string publishTemplate()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["entityType"] == null)
				{
					throw new Exception("Missing Entity Type");
				}
				if (Request.Params["templateId"] == null)
				{
					throw new Exception("Missing Template Id");
				}

				EntityType entityType	= EntityType.Get(Request.Params["entityType"]);
				string templateId		= Request.Params["templateId"];

				if (templateId == Guid.Empty.ToString())
				{
					throw new Exception("Cannot publish default template");
				}

				try
				{
					if (CLPage.IsTemplatePublished(new Guid(templateId), entityType))
					{
						CLPage.UnPublishTemplate(new Guid(templateId), entityType);
					}
					else
					{
						CLPage.PublishTemplate(new Guid(templateId), entityType);
					}
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getTemplatesXML(entityType));
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Creates a named template for an entity type, copied from baseTemplateId with a column
		/// count that defaults to 2, and returns the template list.
		/// </summary>
		public string createTemplate()
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
 
				if (Request.Params["entityType"] == null)
				{
					throw new Exception("Missing Entity Type");
				}
				if (Request.Params["templateName"] == null)
				{
					throw new Exception("Missing Template Name");
				}

				EntityType entityType	= EntityType.Get(Request.Params["entityType"]);
				string templateName	    = Request.Params["templateName"];
				// Unlike the other parameters, baseTemplateId has no null check, so an absent
				// value throws at ToString and the outer catch returns only a status.
				string baseTemplateId	= Request.Params["baseTemplateId"].ToString();

				int noOfColumns		= Request.Params["numOfColumns"] == null ? 2 : Convert.ToInt32(Request.Params["numOfColumns"]);

				try
				{
					CLPage.CreateTemplate(entityType, templateName, baseTemplateId, noOfColumns);
				}
				catch(Exception de)
				{
					xml.AppendFormat("<status id='-1'>" + de.Message + "</status>");
				}
				xml.Append(getTemplatesXML(entityType));
				return xml.ToString();
			}
			catch (Exception e)
			{
				return ("<status id='-1'>" + e.Message + "</status>");
			}
		}

		/// <summary>
		/// Deletes a node from the user's virtual tree after checking its delete permission, then
		/// returns the children of the node's parent so the client can redraw that level.
		/// </summary>
		public string removeNode()
		{
			StringBuilder xml	= new StringBuilder();
			VTManager vtManager	= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Entity Id");
				}

				string entityId	= Request.Params["entityId"];

				SharePointItem item	= vtManager[new Guid(entityId)];
				if (!item.DeletePermission)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem parentItem;
				// Removing the root does not delete the root itself: each of its direct children
				// is deleted instead, and the root is redrawn as an empty level.
				if (item.Id == vtManager.Root.Id)
				{
					parentItem	= vtManager.Root;
					SharePointItem[] rootChildren	= item.ChildrenByField(new NameComparer());
					foreach (SharePointItem childItem in rootChildren)
					{
						// Each child is looked up again through the manager by id before deletion,
						// so the object passed to Delete comes from the manager's indexer rather
						// than straight from the root's child list.
						SharePointItem toBeDeleted	= vtManager[childItem.Id];
						vtManager.Delete(toBeDeleted);
					}
				}
				else
				{
					// The parent must be looked up before Delete, because afterwards the item can
					// no longer be resolved through the tree.
					parentItem	= vtManager[item.ParentId];
					vtManager.Delete(item);
				}
				xml.Append(getTree(parentItem.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Changes a virtual-tree node's display name and URL when the user may update it, then
		/// redraws the parent level with the edited node marked as selected.
		/// </summary>
		public string editNode()
		{
			StringBuilder xml	= new StringBuilder();
			VTManager vtManager	= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityUrl"] == null)
				{
					throw new Exception("Missing Entity Url");
				}
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["id"] == null)
				{
					throw new Exception("Missing Entity Id");
				}

				string entityUrl		= Request.Params["entityUrl"];
				string entityName		= Request.Params["entityName"];
				string entityId			= Request.Params["id"];

				SharePointItem item	= vtManager[new Guid(entityId)];

				if (!item.UpdatePermission)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				item.Name	= entityName;
				item.Url	= entityUrl;
				vtManager.Update(item);

				SharePointItem parent = vtManager[item.ParentId];

				xml.Append(getTree(parent.Id.ToString(), entityId));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Adds an existing SharePoint object directly under the virtual tree's root, taking its
		/// type, URL and name from the SharePoint tree. If a template id is given, the new page is
		/// reset to that template, and the cached tree is refreshed before the root level is
		/// returned.
		/// </summary>
		public string addNodeSilent()
		{
			StringBuilder xml	= new StringBuilder();
			VTManager vtManager	= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Id");
				}

				Guid entityId		= new Guid(Request.Params["entityId"]);

				SharePointItem entity	= Util.SPManager.Object(entityId);
				SharePointItem parent	= vtManager.Root;
				// A non-null lookup means the object is already in this virtual tree, and each
				// object may appear only once.
				SharePointItem newNode	= vtManager[entityId];

				if (newNode != null)
				{
					throw new Exception("You cannot have more than one instance of the same page");
				}

				if (!parent.InsertPermission)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				newNode			= vtManager.New(entityId, entity.Type, entity.Url, entity.FriendlyName, parent);
				// Guid.Empty, used when no templateId is sent, skips the template step, so the
				// page keeps whatever layout vtManager.New produced.
				Guid templateId	= Request.Params["templateId"] != null ? new Guid(Request.Params["templateId"]) : Guid.Empty;
				if (templateId != Guid.Empty)
				{
					CLPage newPage	= new CLPage(newNode.Id, username, newNode.Type, templateId);
					newPage.RestoreToDefault(templateId);
				}
				// Util.Refresh rebuilds the cached tree for the target user, so the getTree call
				// that follows reads the new node.
				vtManager		= Util.Refresh(username);
				xml.Append(getTree(parent.Id.ToString(), entityId.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}


		/// <summary>
		/// Adds a node under an explicit parent after checking the parent's insert permission.
		/// SharePoint-backed types reuse the id of the object at the given URL, and other types
		/// such as folders get a fresh id. Returns the parent level with the new node selected.
		/// </summary>
		public string addNode()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityType"] == null)
				{
					throw new Exception("Missing Entity Type");
				}
				if (Request.Params["entityUrl"] == null)
				{
					throw new Exception("Missing Entity Url");
				}
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["entityParentId"] == null)
				{
					throw new Exception("Missing Parent");
				}

				// The entity type may arrive as a name or a number. Any letter in the text means a
				// lookup by name, for example "Folder"; otherwise the text is parsed as a 16-bit
				// number and looked up by id.
				EntityType entityType= Regex.Match(Request.Params["entityType"], @"[a-z]", RegexOptions.IgnoreCase).Success ? EntityType.Get(Request.Params["entityType"]) : EntityType.Get(Convert.ToInt16(Request.Params["entityType"]));

				string entityUrl		= Request.Params["entityUrl"];
				string entityName		= Request.Params["entityName"];
				string entityParentId	= Request.Params["entityParentId"];
				Guid entityId			= Guid.Empty;

				if (entityType == EntityType.Area || entityType == EntityType.List || entityType == EntityType.ListItem || entityType == EntityType.Site)
				{
					// The URL has to resolve in the SharePoint tree. If it does not, the indexer's
					// result is dereferenced and the error ends up in the status element.
					entityId			= Util.SPManager[entityUrl].Id;
				}
				else
				{
					entityId			= Guid.NewGuid();
				}

				SharePointItem newNode	= vtManager[entityId];

				if (newNode != null)
				{
					throw new Exception("You cannot have more than one instance of the same page");
				}

				SharePointItem parent	= vtManager[new Guid(entityParentId)];

				if (!parent.InsertPermission)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				newNode	= vtManager.New(entityId, entityType, entityUrl, entityName, parent);

				// Folders created in the shared reports tree receive the same initial permission
				// rows as new reports, with the caller as owner.
				if (entityType == EntityType.Folder && username == "CARDIOLOG_REPORTS")
				{
					setInitialPermissions(connectedUsername, entityId);
				}


				// The refresh is keyed on the connected user, while addNodeSilent refreshes the
				// target user.
				vtManager	= Util.Refresh(connectedUsername);

				xml.Append(getTree(parent.Id.ToString(), entityId.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Accepts a comma-separated list in the "id" parameter and concatenates one ITEMS block
		/// per id. For example, "a,b" yields the children of a followed by the children of b. A
		/// missing id parameter makes Split throw, and that exception is not caught here.
		/// </summary>
		public string getTree()
		{
			StringBuilder xml	= new StringBuilder();
			string[] ids		= Request["id"].Split(',');
			foreach (string id in ids)
			{
				xml.Append(getTree(id));
			}
			return xml.ToString();				
		}

		/// <summary>
		/// Renders the children of one node with none of them marked as selected.
		/// </summary>
		public string getTree(string id)
		{
			return getTree(id, string.Empty);
		}

		/// <summary>
		/// Builds one ITEMS block listing the visible children of node id, read from the SharePoint
		/// tree or the virtual tree depending on treeType, and marks the child whose id equals
		/// childId as selected. Each listed child also gets an empty nested ITEMS element with its
		/// own child counts, so the client knows whether the node can expand without loading that
		/// level.
		/// </summary>
		public string getTree(string id, string childId)
		{
			try
			{
				StringBuilder xml	= new StringBuilder();
				username			= Regex.Replace(username, "\\\\\\\\", @"\");
				VTManager vtManager	= Util.VTManager(username, connectedUsername);
				SharePointItem item	= null;

				// For any other treeType value item stays null, the next line throws, and the
				// catch returns the error node.
				switch (treeType)
				{
					case NavigatorType.SP:
					{
						item	= Util.SPManager.Object(new Guid(id));
						break;
					}
					case NavigatorType.VT:
					{
						item	= vtManager[new Guid(id)];
						break;
					}
				}

				// Top-level children are ordered by TypeNameComparer, while grandchildren are
				// sorted further down with a comparer that depends on the tree type.
				SharePointItem[] children	= item.ChildrenByField(new TypeNameComparer());

				int childrenCount	= 0;
				int totalCount		= 0;

				StringBuilder nodesXml	= new StringBuilder();
				// A child is skipped if its type is switched off by one of the show flags or if it
				// is hidden. Deleted children are still listed, with deleted='True', and they
				// count toward total but not toward children. For example, three visible children
				// with one deleted give children='2' total='3'.
				foreach (SharePointItem child in children)
				{
					if (!(child.Type == EntityType.Area && showAreas == false))
					{
						if (!(child.Type == EntityType.Site && showSites == false))
						{
							if (!(child.Type == EntityType.List && showLists == false))
							{
								if (!(child.Type == EntityType.ListItem && showListItems == false))
								{
									if (!child.Hidden)
									{
										if (!child.IsDeleted)
										{
											childrenCount++;
										}

										totalCount++;
										
										// The selected attribute is added only on an exact string
										// match with childId, which is a Guid's lower-case "D"
										// format when it comes from the callers in this class.
										nodesXml.Append("<ITEM deleted='" + child.IsDeleted + "' " + (child.Id.ToString().Equals(childId) ? "selected='true'" : "") + ">");
										// The path is shown relative to the SharePoint root, even
										// when the node comes from the virtual tree.
										nodesXml.AppendFormat("<PATH><![CDATA[{0}]]></PATH>", child.DisplayPath(Util.SPManager.Root));
										nodesXml.AppendFormat("<ID>{0}</ID>", child.Id);
										nodesXml.AppendFormat("<NAME><![CDATA[{0}]]></NAME>", child.FriendlyName);
										nodesXml.AppendFormat("<URL><![CDATA[{0}]]></URL>", child.Url);

										string itemType	= string.Empty;

										if (child.Type == null)
										{
											throw new Exception("Unrecognized node type");
										} 
										// The client type decides the icon. A node named exactly
										// "Home" is shown as Home, a list uses its SharePoint
										// template name, and any other node uses its entity type.
										// BASETYPE always carries the real entity type.
										if (child.FriendlyName.Equals("Home"))
										{
											itemType = "Home";
										}
										else if (child.Type.ToString().Equals("List"))
										{
											itemType	= child.Template;
										}
										else
										{
											itemType	= child.Type.ToString();
										}

										nodesXml.AppendFormat("<TYPE>{0}</TYPE>", itemType);
										nodesXml.AppendFormat("<BASETYPE>{0}</BASETYPE>", child.Type);
										nodesXml.AppendFormat("<PERMISSION insert='{0}' update='{1}' delete='{2}'/>", child.InsertPermission, child.UpdatePermission, child.DeletePermission);

										// The nested count element is written only when the child
										// has children at all, so a leaf has no ITEMS element. A
										// child whose children are all filtered out gets one with
										// zero counts.
										ArrayList childChildren	= child.Children;
										if (childChildren.Count > 0)
										{
											int childChildrenCount	= 0;
											int childTotalCount		= 0;
											// Sorting changes the child's own Children list in
											// place, because ArrayList.Sort sorts the list it is
											// called on.
											childChildren.Sort(treeType == NavigatorType.SP ? (IComparer) new TemplateComparer() : (IComparer) new NameComparer());
											foreach (SharePointItem childChild in childChildren)
											{
												// The same visibility rules as the outer loop apply
												// here, so the nested counts match what a later
												// getTree call on this child would report.
												if (!(childChild.Type == EntityType.Area && showAreas == false))
												{
													if (!(childChild.Type == EntityType.Site && showSites == false))
													{
														if (!(childChild.Type == EntityType.List && showLists == false))
														{
															if (!(childChild.Type == EntityType.ListItem && showListItems == false))
															{
																if (!childChild.Hidden)
																{
																	if (!childChild.IsDeleted)
																	{
																		childChildrenCount++;
																	}
																	childTotalCount++;
																}
															}
														}
													}
												}
											}
											nodesXml.AppendFormat("<ITEMS id='{0}' children='{1}' total='{2}'></ITEMS>",
												child.Id,
												childChildrenCount,
												childTotalCount);
										}

										nodesXml.Append("</ITEM>");
									}
								}
							}
						}
					}
				}

				// The header repeats the requested id and the numeric treeType so the client can
				// attach the block to the right node in the right tree.
				xml.AppendFormat("<ITEMS id='{0}' children='{1}' total='{2}' treeType='{3}'>",
					id,
					childrenCount,
					totalCount,
					(int)treeType);
				xml.Append(nodesXml.ToString());
				xml.Append("</ITEMS>");
				return xml.ToString();
			}
			catch (Exception e)
			{
				// Any failure returns a single fake child of type Error that shows the message as
				// its name. A fresh random id keeps it from colliding with real nodes, which lets
				// the client display the error inside the tree.
				return "<ITEMS id='" + id + "' children='1'><ITEM><PATH></PATH><ID>" + Guid.NewGuid() + "</ID><NAME><![CDATA[" + e.Message + "]]></NAME><URL></URL><TYPE>Error</TYPE><BASETYPE>Error</BASETYPE></ITEM></ITEMS>";
			}
		}

		/// <summary>
		/// Creates an empty report node under a parent with a new id, a description (a single space
		/// when none is given), a column count defaulting to 2 and a schedule type defaulting to 0.
		/// It then grants the initial permissions and returns the parent level with the report
		/// selected.
		/// </summary>
		public string addReport()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["entityParentId"] == null)
				{
					throw new Exception("Missing Parent");
				}

				string entityDescription		= Request.Params["entityDescription"] != null ? Request.Params["entityDescription"] : " ";
				string entityName		= Request.Params["entityName"];
				string entityParentId	= Request.Params["entityParentId"];
				int noOfColumns			= Request.Params["numOfColumns"] != null ? Convert.ToInt32(Request.Params["numOfColumns"]) : 2;
				int scheduleType		= Request.Params["scheduleType"] != null ? Convert.ToInt32(Request.Params["scheduleType"]) : 0;
				Guid entityId			= Guid.Empty;

				entityId				= Guid.NewGuid();

				SharePointItem parent	= vtManager[new Guid(entityParentId)];

				// Report actions check permissions through VirtualTreePermissions for the target
				// user, the connected user and the node, instead of the item's own permission
				// flags used by the node actions.
				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, parent.Id);
				if(!itemPermissions.AllowInsert)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem newNode	= vtManager.NewReport(entityId, entityDescription, entityName, noOfColumns, scheduleType, parent);
				setInitialPermissions(connectedUsername, newNode.Id);

				xml.Append(getTree(parent.Id.ToString(), entityId.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Creates a report in the shared reports tree by copying the template basedOnTemplateId
		/// from the "DEFAULT" user, bound to the SharePoint object basedOnId, then grants initial
		/// permissions and returns the parent level with the copy selected.
		/// </summary>
		public string createReportFromTemplate()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["entityParentId"] == null)
				{
					throw new Exception("Missing Parent");
				}
				if (Request.Params["basedOnId"] == null)
				{
					throw new Exception("Missing item id to base this report on");
				}
				if (Request.Params["basedOnTemplateId"] == null)
				{
					throw new Exception("Missing template to base this report on");
				}

				string basedOnId						= Request.Params["basedOnId"];
				// The base item must exist in the SharePoint tree, not in the virtual tree.
				SharePointItem entityItem			= Util.SPManager.Object(new Guid(basedOnId));
				if (entityItem == null)
				{
					throw new Exception("Could not find based on item");
				}

				string basedOnTemplateId			= Request.Params["basedOnTemplateId"];
				string entityDescription			= Request.Params["entityDescription"] != null ? Request.Params["entityDescription"] : " ";
				string entityName					= Request.Params["entityName"];
				string entityParentId				= Request.Params["entityParentId"];
				int scheduleType					= Request.Params["scheduleType"] != null ? Convert.ToInt32(Request.Params["scheduleType"]) : 0;

				SharePointItem parent				= vtManager[new Guid(entityParentId)];

				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, parent.Id);
				if(!itemPermissions.AllowInsert)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem newItem				= vtManager.CopyTemplate("DEFAULT", "CARDIOLOG_REPORTS", new Guid(basedOnTemplateId), entityDescription, entityName, scheduleType, entityItem, string.Empty, string.Empty, parent, vtManager);
				setInitialPermissions(connectedUsername, newItem.Id);
				
				xml.Append(getTree(parent.Id.ToString(), newItem.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Creates a report by copying an item from the connected user's own managed tree into the
		/// target tree under the given parent, then grants initial permissions and selects the
		/// copy.
		/// </summary>
		public string createReport()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["entityParentId"] == null)
				{
					throw new Exception("Missing Parent");
				}
				if (Request.Params["basedOnId"] == null)
				{
					throw new Exception("Missing item to base this report on");
				}

				string basedOnId						= Request.Params["basedOnId"];
				// The source item is read from the connected user's tree, while the destination
				// and its permission check use the target user's tree.
				VTManager vtManagerAdmin			= Util.VTManager(connectedUsername);
				SharePointItem entityItem			= vtManagerAdmin[new Guid(basedOnId)];
				if (entityItem == null)
				{
					throw new Exception("Could not find item in managed tree");
				}

				string entityDescription			= Request.Params["entityDescription"] != null ? Request.Params["entityDescription"] : " ";
				string entityName					= Request.Params["entityName"];
				string entityParentId				= Request.Params["entityParentId"];
				int scheduleType					= Request.Params["scheduleType"] != null ? Convert.ToInt32(Request.Params["scheduleType"]) : 0;

				SharePointItem parent				= vtManager[new Guid(entityParentId)];

				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, parent.Id);
				if(!itemPermissions.AllowInsert)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem newItem				= vtManager.CopyItem(entityItem, connectedUsername, entityDescription, entityName, scheduleType, parent, vtManager);
				setInitialPermissions(connectedUsername, newItem.Id);

				xml.Append(getTree(parent.Id.ToString(), newItem.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Updates a report's description, name, column count and schedule type after an
		/// update-permission check, then redraws the report's parent level with the report
		/// selected.
		/// </summary>
		public string editReport()
		{
			StringBuilder xml			= new StringBuilder();
			// Unlike the other report handlers, the manager here is obtained with the target user
			// name only.
			VTManager vtManager			= Util.VTManager(username);

			try
			{
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Entity Id");
				}
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}

				string entityDescription	= Request.Params["entityDescription"] != null ? Request.Params["entityDescription"] : " ";
				string entityName			= Request.Params["entityName"];
				string entityId				= Request.Params["entityId"];
				int noOfColumns				= Request.Params["numOfColumns"] != null ? Convert.ToInt32(Request.Params["numOfColumns"]) : 2;
				int scheduleType			= Request.Params["scheduleType"] != null ? Convert.ToInt32(Request.Params["scheduleType"]) : 0;

				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, new Guid(entityId));
				if(!itemPermissions.AllowUpdate)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem node		= vtManager.EditReport(new Guid(entityId), entityDescription, entityName, noOfColumns, scheduleType);

				xml.Append(getTree(node.ParentId.ToString(), entityId));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Copies one report several times into the location node. The comma-separated lists in
		/// entityId and entityName are paired by position, so "id1,id2" with "North,South" makes
		/// two copies named with the report's name plus " - North" and " - South". Each copy keeps
		/// the original's URL, column count and schedule type and gets its own initial permissions.
		/// </summary>
		public string copyReport()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["reportId"] == null)
				{
					throw new Exception("Missing report id to base this report on");
				}
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Entity Id");
				}
				if (Request.Params["entityName"] == null)
				{
					throw new Exception("Missing Entity Name");
				}
				if (Request.Params["location"] == null)
				{
					throw new Exception("Missing Location");
				}

				string location							= Request.Params["location"];
				string reportId							= Request.Params["reportId"];
				SharePointItem parentItem				= vtManager[new Guid(location)];
				if (parentItem == null)
				{
					throw new Exception("Could not find parent in managed tree");
				}

				SharePointItem currentReport			= vtManager[new Guid(reportId)];
				if (currentReport == null)
				{
					throw new Exception("Could not find current report in managed tree");
				}

				string url								= currentReport.Url;
				string name								= currentReport.Name;

				// The schedule type and column count are read from the stored report and page in
				// the shared reports tree, not from the request.
				CLReport clr							= new CLReport(new Guid(reportId), "CARDIOLOG_REPORTS");
				int scheduleType						= clr.GetScheduleType();
				CLPage clPage							= new CLPage(new Guid(reportId), "CARDIOLOG_REPORTS", EntityType.Report);
				int noOfColumns							= clPage.NumberOfColumns;

				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, parentItem.Id);
				if(!itemPermissions.AllowInsert)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				string newItemIds						= Request.Params["entityId"];
				string[] newItems						= newItemIds.Split(',');
				string entityName						= Request.Params["entityName"];
				string[] newItemNames					= entityName.Split(',');
				// The loop runs once per id. If entityName has fewer entries, indexing past its
				// end throws, and copies already made in earlier iterations are kept.
				for (int i = 0; i < newItems.Length; i++)
				{
					SharePointItem newReportItem		= vtManager.CopyReport(reportId, name + " - " + newItemNames[i], url, noOfColumns, scheduleType, newItemNames[i], newItems[i], parentItem, vtManager);
					setInitialPermissions(connectedUsername, newReportItem.Id);
				}

				xml.Append(getTree(parentItem.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Deletes a report's stored data, its tree node and the context-based reports registered
		/// under its id, and returns the former parent for redrawing. The parent has to be resolved
		/// before the node is deleted.
		/// </summary>
		private SharePointItem removeReport(VTManager vtManager, Guid entityId)
		{
			SharePointItem report	= vtManager[entityId];
			SharePointItem parent	= vtManager[report.ParentId];

			CLReport.Delete(entityId, username);
			vtManager.Delete(report);
            ContextBasedReports.DeleteByTemplateId(entityId);

			return parent;
		}

		/// <summary>
		/// Clears a report's stored history while keeping the report itself, after a
		/// delete-permission check, and then redraws the children of the report node.
		/// </summary>
		public string removeHistoryReport()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Id");
				}

				string entityId			= Request.Params["entityId"];
				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, new Guid(entityId));
				if(!itemPermissions.AllowDelete)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				CLReport.DeleteHistory(new Guid(entityId), username);

				xml.Append(getTree(entityId));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Deletes a whole report after a delete-permission check and returns the level it was
		/// removed from.
		/// </summary>
		public string removeReport()
		{
			StringBuilder xml			= new StringBuilder();
			VTManager vtManager			= Util.VTManager(username, connectedUsername);

			try
			{
				if (Request.Params["entityId"] == null)
				{
					throw new Exception("Missing Id");
				}

				string entityId			= Request.Params["entityId"];
				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, new Guid(entityId));
				if(!itemPermissions.AllowDelete)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem parent	= removeReport(vtManager, new Guid(entityId));

				xml.Append(getTree(parent.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();
		}

		/// <summary>
		/// Writes two permission rows for a new node in the shared reports tree: one for the
		/// creator and one with an empty user name, each with its own set of flags. A failure is
		/// rethrown as an ApplicationException, which the calling handler turns into a status
		/// element even though the node was already created.
		/// </summary>
		private void setInitialPermissions(string connectedUserName, Guid entityId)
		{
			try
			{
				VirtualTreePermissions.New("CARDIOLOG_REPORTS", connectedUserName, entityId, true, true, true, true, false, false);
				VirtualTreePermissions.New("CARDIOLOG_REPORTS", String.Empty, entityId, true, false, false, false, true, false);
			}
			catch (Exception e)
			{
				throw (new ApplicationException("Could not set initial permissions for the report: " + e.Message));
			}
		}

		/// <summary>
		/// Renames the SharePoint object behind a node after an update-permission check in the
		/// virtual tree, invalidates the tree service's cached data so later reads see the new
		/// name, and redraws the node's parent level.
		/// </summary>
		public string renameNode()
		{
			StringBuilder xml	= new StringBuilder();
			try
			{
				if (Request.Params["id"] == null)
				{
					throw new Exception("Missing node id");
				}
				if (Request.Params["name"] == null)
				{
					throw new Exception("Missing node name");
				}

				string nodeId					= Request.Params["id"];
				string name						= Request.Params["name"];
				VirtualTreePermissions itemPermissions	= new VirtualTreePermissions(username, connectedUsername, new Guid(nodeId));
				if(!itemPermissions.AllowUpdate)
				{
					throw new Exception("You are not authorized to perform this action.");
				}

				SharePointItem node				= Util.SPManager.Object(new Guid(nodeId));

				node.Rename(name);

				TreeWS tree						= new TreeWS();
				tree.Invalidate();

				xml.Append(getTree(node.ParentId.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();		
		}

		/// <summary>
		/// Drops and rebuilds the connected user's cached tree, then returns the top level below
		/// the SharePoint root, read from the tree selected by treeType.
		/// </summary>
		public string setPermissions()
		{
			StringBuilder xml	= new StringBuilder();
			try
			{
				SharePointItem rootItem		= Util.SPManager.Root;
				TreeWS tree					= new TreeWS();
				tree.InvalidateUser(connectedUsername);

				Util.Refresh(connectedUsername);

				xml.Append(getTree(rootItem.Id.ToString()));
			}
			catch (Exception e)
			{
				xml.AppendFormat("<STATUS id='-1'>" + e.Message + "</STATUS>");
			}
			return xml.ToString();		
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Keeps the designer-generated initialization order: the empty InitializeComponent runs
		/// before the base class raises Init.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			
		}
		#endregion
	}
}
