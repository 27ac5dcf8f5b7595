/*
 * Builds an XML tree of a SharePoint farm's web applications, site collections, webs, lists,
 * folders, list items, documents and pages, and either streams it as the HTTP response or writes
 * it to a file. Page_Load reads settings from the query string, the app config or a named profile,
 * then fills lookup tables in a fixed order: included URLs, the site map (web apps, sites, content
 * databases), user logins per site and templates. After that it optionally uploads item versions
 * and then builds the tree. Data comes either from SQL run against every content database and
 * merged, or, when api=1, from tab-separated files left by the SP2007TreeAPIConsole program.
 * getNodes loads sorted DataViews, then getWebs, getLists and getListItems recurse over them,
 * sharing the current site, web URL and language through fields and writing through one shared
 * XmlTextWriter.
 */
using System;
using System.Data;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;
using System.Xml;
using System.IO;

using CardioLog.API;
using CardioLog.API.ErrorLoggers;


public partial class _default : System.Web.UI.Page
{
    #region properties, variables & constants

    /// <summary>
    /// Each of these eight SQL properties reads an override from the sql folder under the
    /// application root (sitemap.sql here) through getCustomSQLBatch. It falls back to the matching
    /// _DEFAULT constant when the file is missing, unreadable or blank. An override replaces the
    /// whole query, so it must return the columns the readers use by name. Callers pass most of
    /// these through string.Format, so literal braces in an override have to be doubled.
    /// </summary>
    private string C_SQL_SITE_MAP
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("sitemap");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;
                
            return C_SQL_SITE_MAP_DEFAULT;
        }
    }

    private string C_SQL_LISTITEMS
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("listitems");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_LISTITEMS_DEFAULT;
        }
    }

    private string C_SQL_SITES
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("sites");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;


            return C_SQL_SITES_DEFAULT;
        }
    }

    private string C_SQL_WEBS
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("webs");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_WEBS_DEFAULT;
        }
    }

    private string C_SQL_LISTS
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("lists");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_LISTS_DEFAULT;
        }
    }

    private string C_SQL_DOCS_AND_PAGES
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("pages");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_DOCS_AND_PAGES_DEFAULT;
        }
    }

    /// <summary>
    /// The version overrides (listitems_versions.sql here, pages_versions.sql below) are filled by
    /// string.Format with the escaped last-modified value, so they must keep the quoted {0}
    /// placeholder. uploadData also adds rows by position, so the columns must stay spid, siteid,
    /// tp_version, tp_modified, tp_created, tp_author, tp_editor, size.
    /// </summary>
    private string C_SQL_LISTITEMS_VERSIONS
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("listitems_versions");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_LISTITEMS_VERSIONS_DEFAULT;
        }
    }

    private string C_SQL_DOCS_AND_PAGES_VERSIONS
    {
        get
        {
            string customSqlBatch = getCustomSQLBatch("pages_versions");

            if (!string.IsNullOrEmpty(customSqlBatch))
                return customSqlBatch;

            return C_SQL_DOCS_AND_PAGES_VERSIONS_DEFAULT;
        }
    } 
        
    private const string VERSION_DEFAULT = "0";
    private const string CTYPE_GROUP_WEB = "WEB";
    private const string CTYPE_GROUP_LIST = "LIST";
    private const string DEFAULT_PAGE = "default.aspx";
    private const char SEPARATOR = '*';
    /// <summary>
    /// Web template number that marks a personal space; getWebs filters the webs view on equality
    /// or inequality with it to split personal webs from standard ones.
    /// </summary>
    private const int CTYPE_PERSONAL_SPACE = 21;
    /// <summary>
    /// Negative ctype codes are the values the item and document queries write into their ctype
    /// column (-1 folder, -4 list item, -2 document, -3 page, -5 web part page) and the keys looked
    /// up in the cTypesMap entity and template tables. -6, -7 and -8 are the keys of the fallback
    /// templates for unmatched lists, webs and items.
    /// </summary>
    private const int CTYPE_FOLDER = -1;
    private const int CTYPE_LISTITEM = -4;
    private const int CTYPE_DOCUMENT = -2;
    private const int CTYPE_WEBPAGE = -3;
    private const int CTYPE_WEBPART_PAGE = -5;
    private const int CTYPE_UNKNOWN_LIST_TYPE = -6;
    private const int CTYPE_UNKNOWN_WEB_TYPE = -7;
    private const int CTYPE_UNKNOWN_TYPE = -8;
    /// <summary>
    /// Entity type numbers written into each node's entitytype element: folder for grouping nodes,
    /// and site, list and unknown as getEntityTypeID's fallbacks when the ctype map has no entry.
    /// </summary>
    private const int ENTITY_TYPE_FOLDER = 5;
    private const int ENTITY_TYPE_SITE = 1;
    private const int ENTITY_TYPE_LIST = 2;
    private const int ENTITY_TYPE_UNKNOWN = 99;

    /// <summary>
    /// Names of the tab-separated files read from apiOutputDir in API mode; each line becomes one
    /// DataTable row, so field order must match the columns the loader declares.
    /// </summary>
    private const string LISTITEMS      = "listitems.txt";
    private const string LISTS          = "lists.txt";
    private const string DOCS           = "docs.txt";
    private const string WEBS           = "webs.txt";
    private const string USERS          = "users.txt";
    private const string WEBAPPS        = "webapps.txt";
    private const string TAB            = "\t";

    /// <summary>
    /// Status files in apiOutputDir: getStatus reads the console program's file, and this page
    /// writes Running and Completed entries to its own file when apiAsync is set.
    /// </summary>
    private const string STATUS_SP2007TreeAPI = "status_sp2007TreeApi.txt";
    private const string STATUS_SP2007Tree = "status_sp2007Tree.txt";
        
    /// <summary>
    /// Config-database query with one row per site collection. The objects table is joined four
    /// times to name the web application, its content database, that database's parent instance and
    /// the instance's parent server. Databases whose name starts with SharePoint_AdminContent are
    /// left out, and getSiteMap reads every column here by name.
    /// </summary>
    private const string C_SQL_SITE_MAP_DEFAULT = @"
                            select 
                                sitemap.id as SiteId, 
                                sitemap.ApplicationId, 
                                sitemap.DatabaseId, 
                                sitemap.[path],
                                sitemap.hostheaderissitename,
                                apps.[name] as AppName, 
                                apps.properties as AppProperties, 
                                dbs.[name] as DatabaseName,
                                instances.[name] as DbInstanceName,
                                servers.[name] as DbServerName,
                                dbs.properties as DBProperties
                            from sitemap, objects as apps, objects as dbs, objects as instances, objects as servers
                            where	
                                apps.id = sitemap.applicationid 
                                and dbs.id = sitemap.databaseid
                                and dbs.parentid = instances.id
                                and instances.parentid = servers.id
                                and not(dbs.name like 'SharePoint_AdminContent%')
                            ";


    /// <summary>
    /// Returns the Properties XML of a config object whose Id matches {0}; getResponseUrls and
    /// getDefaultUrl fill in an escaped object id.
    /// </summary>
    const string C_SQL_ALTERNATE_URL_COLLECTION = @"
                            SELECT Properties FROM Objects
                            WHERE Id LIKE '{0}'
                            ";

    /// <summary>
    /// Read from each content database and merged; getUserInfo turns the rows into a lookup from
    /// site id to user id to login.
    /// </summary>
    private const string C_SQL_USER_INFO = @"
                            SELECT tp_SiteID, tp_ID, tp_Login FROM UserInfo
                            ";


    private const string C_SQL_SITES_DEFAULT = @"
                            SELECT Id, OwnerID, TimeCreated, LastContentChange, RootWebId from Sites
                            ";

    /// <summary>
    /// Joins each web to the AllDocs row whose DirName and LeafName compose the web's FullUrl (an
    /// empty DirName gets no slash), which supplies the web's welcome page URL, document id and
    /// size.
    /// </summary>
    private const string C_SQL_WEBS_DEFAULT = @"
                            SELECT 
	                            Webs.FullUrl, 
	                            Webs.Title, 
	                            Webs.WebTemplate, 
	                            Webs.Author, 
	                            Webs.TimeCreated, 
	                            Webs.ParentWebId, 
	                            Webs.Id, 
	                            Webs.SiteId, 
	                            Webs.Webtemplate, 
	                            Webs.ProvisionConfig, 
	                            Webs.Language, 
	                            AllDocs.WelcomePageUrl,
	                            AllDocs.Id as id,
	                            size = isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)
                            FROM  
                                Webs
                                    join
                                AllDocs on Webs.Id = AllDocs.WebId
                            WHERE 
                                Webs.WebTemplate NOT IN (3,40,51,54) -- Central Admin, SSP, MySite
                                and Webs.FullUrl = AllDocs.DirName + (case when len(AllDocs.DirName) > 0 then '/' else '' end) + AllDocs.LeafName
                            ";

    /// <summary>
    /// One row per list. A list is matched through its AllItems-style view page or, for server
    /// template 212, its Forms folder. Catalog paths, lists with a delete transaction and rows with
    /// a DoclibRowId are excluded, and the AllDocs id and size feed the spid and size elements.
    /// </summary>
    private const string C_SQL_LISTS_DEFAULT = @"
                            SELECT  
	                            AllDocs.DirName, 
	                            AllDocs.LeafName, 
	                            AllLists.tp_Title, 
	                            AllLists.tp_ServerTemplate, 
	                            AllLists.tp_Author, 
	                            AllLists.tp_Version, 
	                            AllLists.tp_Created, 
	                            AllLists.tp_Modified, 
	                            AllLists.tp_WebId, 
	                            AllLists.tp_ID, 
	                            AllLists.tp_RootFolder, 
	                            AllLists.tp_BaseType,
	                            AllDocs.Id as id,
	                            size = isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)
                            FROM  AllLists 
		                            INNER JOIN
                                AllDocs ON AllLists.tp_ID = AllDocs.ListId
                            WHERE			
                                (
                                (AllDocs.LeafName IN ('AllItems.aspx', 'AllCategories.aspx', 'AllComments.aspx', 'AllPosts.aspx', 'AllPages.aspx'))
                                or (AllLists.tp_ServerTemplate = 212 and leafname = 'Forms')
                                )
                                AND NOT(AllDocs.DirName LIKE '%_catalogs%')
                                AND (AllLists.tp_DeleteTransactionId = 0x)
                                AND (DoclibRowId is NULL)
                            ";

    /// <summary>
    /// List items outside the 0x0101 content-type branch (which the documents query takes) and
    /// outside catalogs and workflow history, current and not deleted. tp_leafname is turned into a
    /// display link, e.g. a Post with tp_id 7 gives ViewPost.aspx?ID=7, while folders keep their
    /// leaf name. Title falls back from nvarchar1 to the id text, and the AllDocs parentid is the
    /// key view_listitems is sorted on.
    /// </summary>
    private const string C_SQL_LISTITEMS_DEFAULT = @"
                            select 
	                            tp_listid, 
	                            tp_version, 
	                            tp_author, 
	                            tp_modified, 
	                            tp_created, 
	                            tp_dirname, 
                            	
	                            tp_leafname = 
                                case 
                                    when tp_contenttype = 'Categories' then ('ViewCategory.aspx?ID=' + cast(tp_id as varchar))
                                    when tp_contenttype = 'Comment' then ('ViewComment.aspx?ID=' + cast(tp_id as varchar))
                                    when tp_contenttype = 'Post' then ('ViewPost.aspx?ID=' + cast(tp_id as varchar))
                                    when tp_contenttype = 'Folder' then tp_leafname
                                    else ('DispForm.aspx?ID=' + cast(tp_id as varchar))
                                end, 
                                
                                ctype = 
                                case 
                                    when tp_contenttype = 'Folder' then -1 --folder
                                    else -4 -- listitem 
                                end, 
                                
                                title = 
                                case 
                                    when tp_contenttype = 'Folder' then tp_leafname
                                    when nvarchar1 is null then cast(tp_id as varchar)
                                    else nvarchar1 
                                end, 
                                
                                AllDocs.Id as id, 
                                AllDocs.ParentId as parentid,
                                AllUserData.tp_Editor as tp_editor,
                                size = isnull(AllUserData.tp_Size,0) + isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)
                                --AllUserData.tp_Size ItemSize, AllDocs.Size DocSize, AllDocs.MetaInfoSize DocMetaSize
                            FROM  
                                AllUserData 
		                            INNER JOIN
                                AllDocs ON AllUserData.tp_DirName = AllDocs.DirName 
		                            AND AllUserData.tp_LeafName = AllDocs.LeafName 
		                            AND AllUserData.tp_SiteId = AllDocs.SiteId
                            where	
	                            not(SUBSTRING(tp_contenttypeid, 1, 2) = 0x0101) 
                                and not(tp_dirname LIKE N'%_catalogs%')
                                and not(tp_dirname LIKE N'%Workflow History%')
                                and (tp_iscurrent = 1) and (tp_DeleteTransactionID = 0x)
                            ";

    /// <summary>
    /// Documents and folders joined to their AllDocs rows, current versions only, with ctype chosen
    /// by the case below. The UNION adds .aspx files that belong to no list and are not
    /// default.aspx, using the web id as parentid and -1 as size, so getWebs can fetch them by web
    /// id. Both branches must keep the same column order for the UNION.
    /// </summary>
    private const string C_SQL_DOCS_AND_PAGES_DEFAULT = @"
                            SELECT 
	                            AllUserData.tp_ListId as tp_listid, 
	                            AllUserData.tp_Version as tp_version, 
	                            AllUserData.tp_Author as tp_author,
	                            AllUserData.tp_Modified as tp_modified, 
	                            AllUserData.tp_Created as tp_created, 
	                            AllUserData.tp_DirName as tp_dirname, 
                                AllUserData.tp_LeafName as tp_leafname, 
                                ctype = 
                                case 
                                    when AllDocs.[type] = 1 then -1 --folder
                                    when SUBSTRING(AllUserData.tp_contenttypeid, 1, 19) = 0x010100C568DB52D9D0A14D9B2FDCC96666E9F2 then -3 --page
                                    when AllUserData.tp_ContentType = 'Document' and AllUserData.nvarchar4 = 'SharePoint.WebPartPage.Document' then -5 --web part page
                                    else -2 -- document 
                                end, 
                                
                                AllDocs.Id as id, 
                                AllDocs.ParentId as parentid,
                                AllUserData.tp_Editor as tp_editor,
                                size = isnull(AllUserData.tp_Size,0) + isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)
                                --AllUserData.tp_Size ItemSize, AllDocs.Size DocSize, AllDocs.MetaInfoSize DocMetaSize
                                
                            FROM  AllUserData 
		                            INNER JOIN
	                            AllDocs ON AllUserData.tp_DirName = AllDocs.DirName 
		                            AND AllUserData.tp_LeafName = AllDocs.LeafName 
		                            AND AllUserData.tp_SiteId = AllDocs.SiteId
                            WHERE 
	                            ((AllDocs.[type] = 1) OR SUBSTRING(AllUserData.tp_contenttypeid, 1, 2) = 0x0101) AND (NOT (AllUserData.tp_DirName LIKE N'%_catalogs%'))
	                            AND (AllUserData.tp_IsCurrent = 1) AND (AllDocs.iscurrentversion = 1)
	                            AND (AllUserData.tp_DeleteTransactionID = 0x) AND (AllDocs.DeleteTransactionID = 0x)
                            UNION
                            -- floating pages
                            select
                                listid as tp_listid, 
                                version as tp_version, 
                                null as tp_author, 
                                timelastmodified as tp_Modified, 
                                timecreated as tp_Created, 
                                dirname as tp_DirName, 
                                leafname as tp_LeafName, 
                                -3 as ctype, 
                                id, 
                                webid as parentid,
                                null as tp_editor,
                                -1 as size
                                
                            from alldocs 
                            where 
                                listid is null 
                                and leafname like '%.aspx' 
                                and leafname != 'default.aspx'
                                and iscurrentversion = 1
                                and DeleteTransactionID = 0x
                            ";

    /// <summary>
    /// Same join and filters as the list item query, but limited to rows modified after the quoted
    /// {0} value and before the server's current time. Rows are not limited to tp_iscurrent = 1,
    /// and spid and siteid lead because uploadData relies on column positions.
    /// </summary>
    private const string C_SQL_LISTITEMS_VERSIONS_DEFAULT = @"
                            SELECT
                                AllDocs.Id as spid,
                                AllDocs.SiteId as siteid,
	                            tp_version, 
	                            tp_modified, 
	                            tp_created, 
	                            tp_author,
                                AllUserData.tp_Editor as tp_editor,
                                size = isnull(AllUserData.tp_Size,0) + isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)
                            FROM  
                                AllUserData 
		                            INNER JOIN
                                AllDocs ON AllUserData.tp_DirName = AllDocs.DirName 
		                            AND AllUserData.tp_LeafName = AllDocs.LeafName 
		                            AND AllUserData.tp_SiteId = AllDocs.SiteId
                            WHERE
                                tp_modified > '{0}'
                                and tp_modified < getdate()
	                            and not(SUBSTRING(tp_contenttypeid, 1, 2) = 0x0101) 
                                and not(tp_dirname LIKE N'%_catalogs%')
                                and not(tp_dirname LIKE N'%Workflow History%')
                                and (tp_DeleteTransactionID = 0x)
                            ";

    /// <summary>
    /// Version counterpart of the documents query: the same type, catalog and delete filters with
    /// the {0} lower bound on tp_modified, plus floating .aspx pages bounded on timelastmodified,
    /// which report null author and editor and size -1.
    /// </summary>
    private const string C_SQL_DOCS_AND_PAGES_VERSIONS_DEFAULT = @"
                            SELECT 
                                AllDocs.Id as spid,
	                            AllDocs.SiteId as siteid,
                                AllUserData.tp_Version as tp_version, 
	                            AllUserData.tp_Modified as tp_modified, 
	                            AllUserData.tp_Created as tp_created, 
	                            AllUserData.tp_Author as tp_author,
                                AllUserData.tp_Editor as tp_editor,
                                size = isnull(AllUserData.tp_Size,0) + isnull(AllDocs.Size,0)+ isnull(AllDocs.MetaInfoSize,0)  
                            FROM  AllUserData 
		                            INNER JOIN
	                            AllDocs ON AllUserData.tp_DirName = AllDocs.DirName 
		                            AND AllUserData.tp_LeafName = AllDocs.LeafName 
		                            AND AllUserData.tp_SiteId = AllDocs.SiteId
                            WHERE 
	                            tp_modified > '{0}'
                                and tp_modified < getdate()
	                            and ((AllDocs.[type] = 1) OR SUBSTRING(AllUserData.tp_contenttypeid, 1, 2) = 0x0101) AND (NOT (AllUserData.tp_DirName LIKE N'%_catalogs%'))
	                            AND (AllUserData.tp_DeleteTransactionID = 0x) 
	                            AND (AllDocs.DeleteTransactionID = 0x)
                            UNION
                            -- floating pages
                            SELECT
                                id as spid,
                                AllDocs.SiteId as siteid,
                                version as tp_version, 
                                timelastmodified as tp_Modified, 
                                timecreated as tp_Created, 
                                null as tp_author,  
                                null as tp_editor,
                                -1 as size  
                            FROM alldocs 
                            WHERE 
                                timelastmodified > '{0}'
                                and timelastmodified < getdate()
                                and listid is null 
                                and leafname like '%.aspx' 
                                and leafname != 'default.aspx'
                                and DeleteTransactionID = 0x
                            ";

    /// <summary>
    /// Profile name from the query string. Empty selects the unprefixed config keys; otherwise keys
    /// are read with a profile_&lt;name&gt;_ prefix, and the name is appended to the tree's root
    /// url and title.
    /// </summary>
    private string s_profile = string.Empty;
    private string s_outputFilePath = string.Empty;
    /// <summary>
    /// Content connection string template: string.Format fills {0} with a content database name
    /// and, when present, {1} with its server or server\instance (see
    /// getContentDBConnectionString).
    /// </summary>
    private string s_configDBCon;
    private string s_contentDBCon;
    /// <summary>
    /// Context shared by getWebs, getLists and getListItems: the site collection being written (set
    /// by getNodes before each getWebs call), the current web's page URL and its language code.
    /// </summary>
    private string s_siteIDHolder;

    private string s_webUrlHolder;
    private string s_languageHolder;
    /// <summary>
    /// Public URLs split on '*' by getIncludedWebApps; getSiteMap keeps only web apps whose
    /// alternate URLs match one of these, ignoring case.
    /// </summary>
    private string[] arr_webAppsUrlIncluded;

    private string publicUrls;

    // API vars
    private string apiOutputDir;
    /// <summary>
    /// Set by apiAsync=1 in API mode; it makes Page_Load check the console program's status file
    /// first and write Running and Completed to this page's status file.
    /// </summary>
    private bool apiAsync;

    /// <summary>
    /// Web app ids already found to have no included URL, so later site-map rows of the same app
    /// are skipped without another config query.
    /// </summary>
    private ArrayList al_webAppsIdExcluded;
    private bool outputTreeToFile;
    private bool logProgress;

    private bool isTestMode = false;
    private bool useSharePointAPI = false;
    private bool getDocumentVersions = false;
    
    /// <summary>
    /// Site-map lookups built by getSiteMap: web app id to name, to public URL and to its list of
    /// site collection ids. getNodes walks hash_webAppsSites to write one node per web app.
    /// </summary>
    private Hashtable hash_webAppsName;
    private Hashtable hash_webAppsUrl;
    private Hashtable hash_webAppsSites;
    /// <summary>
    /// Site collection id to its base URL, which prefixes web, list and item URLs.
    /// </summary>
    private Hashtable hash_sites;
    /// <summary>
    /// Site id to a Hashtable of user id text to login; owner and editor elements look up authors
    /// here.
    /// </summary>
    private Hashtable hash_userInfo;
    /// <summary>
    /// Content database id to database name and to server\instance name; every per-database query
    /// loops over hash_contentDBs.
    /// </summary>
    private Hashtable hash_contentDBs;
    private Hashtable hash_contentDbServers;
    /// <summary>
    /// Lower-cased list URLs already written anywhere in the run, so a list reached twice is
    /// written once.
    /// </summary>
    private Dictionary<string, string> urls = new Dictionary<string, string>();
    
    /// <summary>
    /// ctype id text to entity type id and to template, loaded from resources/cTypesMap.xml; entity
    /// ids may also come from cTypesMapCustom.xml.
    /// </summary>
    private Hashtable hash_ctypesEntities;
    private Hashtable hash_ctypesTemplates;
    /// <summary>
    /// Column positions (1 tp_version, 2 tp_author) that may be empty in the API list item and
    /// document files; the fallback row parser stores them as DBNull.
    /// </summary>
    List<int> listItemNulls;
    
    /// <summary>
    /// Views over the loaded tables, each sorted on the key later passed to FindRows: webs on
    /// ParentWebId and SiteId, lists on tp_WebId, items and documents on parentid.
    /// </summary>
    private System.Data.DataView view_webs;
    private System.Data.DataView view_lists;
    private System.Data.DataView view_listitems;
    private System.Data.DataView view_docsandpages;
    private System.Data.DataSet sitemapDS;

    /// <summary>
    /// Scratch row reused by the fallback parser for every line that fails a direct Rows.Add; its
    /// 11 slots match the list item table's 11 columns.
    /// </summary>
    private object[] listItemValues = new object[11];

    /// <summary>
    /// Invariant format info, so the "s" pattern writes created and modified times as
    /// yyyy-MM-ddTHH:mm:ss regardless of server culture.
    /// </summary>
    private System.Globalization.DateTimeFormatInfo dtfi_info = System.Globalization.DateTimeFormatInfo.InvariantInfo;

    /// <summary>
    /// Single writer shared by every recursive method; start and end element calls must stay
    /// balanced across them.
    /// </summary>
    private XmlTextWriter xml_writer;
    private SharepointTemplates spTemplates;

    #endregion
    #region methods

    /// <summary>
    /// Runs for each request. A key parameter short-circuits into a handshake reply; otherwise
    /// settings are gathered, API-mode prerequisites are checked and the lookup tables are built in
    /// order. getSiteMap needs the included URLs, getUserInfo and getVersions need the content
    /// databases from the site map, and getNodes needs all of them. Any exception in the main block
    /// clears the response and writes an error element holding the message instead of XML.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        Log.LogTypes = Log.GetLogTypes();

        // Handshake: the key is decrypted to an integer, multiplied by seven and sent back
        // encrypted with a text suffix, e.g. a key that decrypts to 6 gets the encryption of 42. A
        // key that fails to decrypt or parse still ends the response, with nothing written.
        if (!string.IsNullOrEmpty(Request.Params["key"]))
        {
            try
            {
                string encryptedString = Request.Params["key"];

                int info = System.Int32.Parse(Crypto.Decrypt(encryptedString));

                int i = info * 7;

                Response.Write(Crypto.Encrypt(i.ToString()) + "*MOSS 2007 Adaptor");

                // Ending the response stops the page here, so handshake requests never reach the
                // tree code below.
                Response.End();
            }
            catch
            {
                Response.End();        
            }
        }

        // The license check runs before any parameter handling, and failing it throws out of
        // Page_Load outside the later error handler.
        if (!CardioLog.API.ProductLicense.ProductFeatures.IsValidMOSS2007Adaptor)
            throw new Exception("Your product license does not support the MOSS 2007 portal adaptor.");

        // obtain and set initial page parameters
        isTestMode = false;
        // File output is the default; any output value other than "file" switches to streaming
        // UTF-8 XML in the response.
        outputTreeToFile = true;

        if (Request.Params["profile"] != null)
            s_profile = Request.Params["profile"].Trim();

        if (Request.Params["output"] != "file")
        {
            outputTreeToFile = false;

            Response.ContentEncoding = System.Text.Encoding.UTF8;
            Response.ContentType = "text/xml";
            // Unbuffered output sends the XML to the client as it is written rather than at the
            // end.
            Response.BufferOutput = false;
        }

        if (Request.Params["api"] == "1")
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Use SP API: TRUE", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
           
            useSharePointAPI = true;
        }

        // Test mode takes the public URLs and database details from the query string and builds
        // both connection strings from them. s_outputFilePath stays empty, and getNodes writes
        // only webs.
        if (Request.Params["mode"] == "test")
        {          
            isTestMode = true;
            
            publicUrls = Server.UrlDecode(Request.Params["publicurls"].ToString());            

            // generate the 'database server + name' connection string
            s_configDBCon = getConnectionString(SharePointDbType.config);
            s_contentDBCon = getConnectionString(SharePointDbType.content);
        }
        else if (s_profile == string.Empty)
        {
            // Default settings: the included web apps, both connection strings and the output file
            // path come from unprefixed config keys, and a missing key throws here, before the try
            // block.
            publicUrls = ConfigurationManager.AppSettings["includedWebApps"].ToString();
            s_configDBCon = ConfigurationManager.ConnectionStrings["configDB"].ConnectionString;
            s_contentDBCon = ConfigurationManager.ConnectionStrings["contentDB"].ConnectionString;
            s_outputFilePath = ConfigurationManager.AppSettings["outputFilePath"].ToString();
        }
        else
        {
            // Profile settings use the same keys with a prefix, e.g. profile east reads
            // profile_east_includedWebApps and profile_east_configDB.
            publicUrls = ConfigurationManager.AppSettings["profile_" + s_profile + "_includedWebApps"].ToString();
            s_configDBCon = ConfigurationManager.ConnectionStrings["profile_" + s_profile + "_configDB"].ConnectionString;
            s_contentDBCon = ConfigurationManager.ConnectionStrings["profile_" + s_profile + "_contentDB"].ConnectionString;
            s_outputFilePath = ConfigurationManager.AppSettings["profile_" + s_profile + "_outputFilePath"].ToString();
        }

        // Version upload runs only when docVersions equals "true", ignoring case.
        getDocumentVersions = false;

        if (Request.Params["docVersions"] != null && Request.Params["docVersions"].ToLower() == "true")
            getDocumentVersions = true;

        try
        {
            // pre-process
            if (useSharePointAPI)
            {
                listItemNulls = new List<int>();
                listItemNulls.Add(1);
                listItemNulls.Add(2);

                // API mode needs an output directory holding the console program's files; a
                // trailing backslash is added so file names can be appended directly.
                apiOutputDir = ConfigurationManager.AppSettings["ApiOutputDir"];

                if (string.IsNullOrEmpty(apiOutputDir))
                    throw new Exception("Missing configurtion settings: 'ApiOutputDir'");

                if (!apiOutputDir.EndsWith("\\"))
                    apiOutputDir = apiOutputDir + "\\";

                // The web apps file shows that the console program produced output; without it the
                // request fails.
                if (!File.Exists(apiOutputDir + _default.WEBAPPS))
                    throw new Exception("The SP2007TreeAPIConsole application failed to run. See the SP2007TreeAPIConsole error log for more details.");

                if (Request.Params["apiAsync"] == "1")
                {
                    apiAsync = true;

                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                        Util.WriteLog("API Async: TRUE", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
                }

                // In async mode the console program's last status decides what happens. Running or
                // an unrecognised status aborts, Completed or DidNotRun continue with the files on
                // disk, and a missing status file aborts.
                if (apiAsync)
                {
                    // Check the SP2007TreeAPI status
                    string statusFile = apiOutputDir + _default.STATUS_SP2007TreeAPI;

                    if (File.Exists(statusFile))
                    {
                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                            Util.WriteLog("Parsing the SP2007TreeAPIConsole status file.", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                        string proceed = getStatus(statusFile);
                        switch (proceed)
                        {
                            case "Running":
                                throw new Exception("The SP2007TreeAPIConsole application is currently running.");

                            case "Completed":
                                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                                    Util.WriteLog("The SP2007TreeAPIConsole application has completed running.", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
                                break;

                            case "DidNotRun":
                                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                                    Util.WriteLog("The SP2007TreeAPIConsole application did not run. The old data files will be used.", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
                                break;

                            default:
                                throw new Exception("The SP2007TreeAPIConsole application failed: " + proceed);
                        }
                    }
                    else
                    {
                        throw new Exception("The SP2007TreeAPIConsole status file is missing: " + statusFile);
                    }

                    // Set the SP2007Tree status
                    Log.WriteLog("Running", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null, apiOutputDir + _default.STATUS_SP2007Tree);
                }
            }

            // Entity ids come from the base ctype map. When resources/cTypesMapCustom.xml exists,
            // it is loaded with the base map passed in and the result replaces the base map.
            // Templates are read from the base map only.
            string cTypesMapPath = Server.MapPath("resources/cTypesMap.xml");
            hash_ctypesEntities = Util.GetHashtable(cTypesMapPath, "//ctype", "id", "entityTypeID");

            if (File.Exists(Server.MapPath("resources/cTypesMapCustom.xml")))
            {
                string cTypesMapCustomPath = Server.MapPath("resources/cTypesMapCustom.xml");
                hash_ctypesEntities = Util.GetHashtable(cTypesMapCustomPath, "//ctype", "id", "entityTypeID", hash_ctypesEntities);
            }

            hash_ctypesTemplates = Util.GetHashtable(cTypesMapPath, "//ctype", "id", "template");

            // getIncludedWebApps must run before getSiteMap, which matches alternate URLs against
            // the split list.
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Get included web apps", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // load the list of 'included' webapps
            getIncludedWebApps();

            // getSiteMap fills hash_contentDBs, which getUserInfo, getVersions and getNodes
            // iterate, so it has to come before them.
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Get site maps", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // get maps to our key content/config data
            getSiteMap();

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Get user info", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // get cached mappings of user IDs
            getUserInfo();

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Get templates", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // Templates are loaded for the current profile; the four-argument getTemplate looks
            // names up in them.
            spTemplates = new SharepointTemplates(s_profile);

            // Versions are uploaded before the tree is written, so a failure here also skips the
            // tree.
            if (getDocumentVersions)
                getVersions();
            
            // go
            createTree();

            // In async mode this page's status file is marked Completed on success, and also in
            // the error path below.
            if (apiAsync)
                Log.WriteLog("Completed", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null, apiOutputDir + _default.STATUS_SP2007Tree);
        }
        catch (Exception ex)
        {
            // Clears any buffered output and replies with the message in a CDATA error element;
            // failures while logging are swallowed so the error reply is still written.
            Response.Clear();

            try
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

                if (apiAsync)
                    Log.WriteLog("Completed", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null, apiOutputDir + _default.STATUS_SP2007Tree);
            }
            catch
            {
            }

            Response.Write("<error><![CDATA[" + ex.Message + "]]></error>");
        }
        finally
        {
            // The site map DataSet is kept as a field after getSiteMap returns and is released
            // here.
            if (sitemapDS != null) sitemapDS.Dispose();
        }
    }

    #region forked sp2007tree api

    /// <summary>
    /// Reads the console program's last status entry and returns Running, Completed, DidNotRun or
    /// the raw status text. A completed run counts only once: its timestamp is compared with the
    /// one stored in global settings. An equal timestamp returns DidNotRun, and a new one is stored
    /// and returns Completed.
    /// </summary>
    private string getStatus(string statusFile)
    {
        // get status
        string lastEntry = Util.GetLastLogEntry(statusFile, DateTime.Parse("1900-01-01"), true, true);
        // Entries are tab-separated; field 0 holds the entry time and field 3 the status text,
        // which is compared ignoring case.
        string[] logEntry = lastEntry.Split(_default.TAB.ToCharArray());

        // check if SP2007TreeAPI is running
        if (logEntry[3].ToLower() == "running")
            return "Running";

        // check if SP2007TreeAPP is done
        if (logEntry[3].ToLower() == "completed")
        {
            // check if this API run already used by a previous SP2007Tree api call
            string lastRun = GlobalSettings.Get("SP2007Tree", "SP2007TreeAPIConsoleLastRun");

            // If either time fails to parse, for instance when no value is stored yet, the entry
            // counts as a fresh completion and its time is not stored.
            try
            {
                if (DateTime.Parse(lastRun) == DateTime.Parse(logEntry[0]))
                {
                    // API has already been executed. Use old data generated by IAPI
                    return "DidNotRun";
                }
                else
                {
                    // Set the last API status
                    GlobalSettings.Set("SP2007Tree", "SP2007TreeAPIConsoleLastRun", logEntry[0]);

                    return "Completed";
                }
            }
            catch
            {
                return "Completed";
            }
        }

        // Any other status text is passed back unchanged, and Page_Load treats it as a failure.
        return logEntry[3];
    }

    /// <summary>
    /// Reads &lt;application root&gt;sql\&lt;name&gt;.sql and returns it trimmed; any read error
    /// gives an empty string, so the caller uses its default query.
    /// </summary>
    string getCustomSQLBatch(string filename)
    {
        try
        {
            string sqlBatch = File.ReadAllText(Request.PhysicalApplicationPath + @"sql\" + filename + ".sql");
            return sqlBatch.Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds test-mode connection strings from query parameters. dbServerAuth "win" selects
    /// integrated security and "sql" takes the account and password; any other value sets no
    /// credentials. dbServerAuth and dbserver must be present, and dbname as well for config, or
    /// ToString throws.
    /// </summary>
    private string getConnectionString(SharePointDbType dbType)
    {
        SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();

        if (Server.UrlDecode(Request.Params["dbServerAuth"].ToString()) == "win")
        {
            sb.IntegratedSecurity = true;
            sb.PersistSecurityInfo = false;
        }

        if (Server.UrlDecode(Request.Params["dbServerAuth"].ToString()) == "sql")
        {
            sb.Password = Server.UrlDecode(Request.Params["sqlpass"].ToString());
            sb.PersistSecurityInfo = true;
            sb.UserID = Server.UrlDecode(Request.Params["sqlaccount"].ToString());
        }

        if (dbType == SharePointDbType.config)
            sb.InitialCatalog = Server.UrlDecode(Request.Params["dbname"].ToString());

        sb.DataSource = Server.UrlDecode(Request.Params["dbserver"].ToString());

        // For content, the catalog is left as a {0} placeholder and existing braces are doubled,
        // so a later string.Format only fills the placeholder. The builder string gains ";Initial
        // Catalog={0}" at the end, and a password containing "{" becomes "{{".
        if (dbType == SharePointDbType.content)
            return sb.ToString().Replace("{", "{{").Replace("}", "}}") + ";Initial Catalog={0}";

        return sb.ToString();
    }

    /// <summary>
    /// Runs getNodes and rethrows its exception for Page_Load's handler.
    /// </summary>
    private void createTree()
    {
        try
        {
            getNodes();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Formats the content connection template for one content database id. {0} gets the database
    /// name and, when the template contains {1}, {1} gets the server or server\instance. E.g. "Data
    /// Source={1};Initial Catalog={0}" with ContentA on SQL1\INST gives "Data
    /// Source=SQL1\INST;Initial Catalog=ContentA". An id missing from the tables throws
    /// NullReferenceException.
    /// </summary>
    string getContentDBConnectionString(string dbID)
    {
        if (s_contentDBCon.Contains(@"{1}"))
            return string.Format(s_contentDBCon, hash_contentDBs[dbID].ToString(), hash_contentDbServers[dbID].ToString());
        else
            return string.Format(s_contentDBCon, hash_contentDBs[dbID].ToString());
    }

    /// <summary>
    /// Doubles single quotes so a value can sit inside a quoted T-SQL literal, e.g. a'b becomes
    /// a''b; null passes through as null.
    /// </summary>
    private static string escapeSqlLiteral(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Progress callback for SqlBulkCopy, raised each time another NotifyAfter (50,000) rows are
    /// copied.
    /// </summary>
    private void s_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
    {
        if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
            Util.WriteLog("Added 50,000 rows to tab_sharepoint_tree_versions", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null); 
    }

    /// <summary>
    /// Runs one versions query against one content database and replaces author and editor ids with
    /// logins from the row's site. It then bulk copies the result into
    /// tab_sharepoint_tree_versions_load on the database named by Util.ConnectionString.
    /// </summary>
    private void uploadData(string sourceSelectCommand, string sourceDbID)
    {
        SqlConnection cn = new System.Data.SqlClient.SqlConnection(CardioLog.API.Util.ConnectionString);

        DataSet iterationDataSet = null;
        DataTable sourceDT = null;

        try
        {
            {
                string contentDB = getContentDBConnectionString(sourceDbID);

                // Get data
                iterationDataSet = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, sourceSelectCommand);
                // The clone copies the schema without rows, which is why author and editor can
                // still change type to string below. siteid is dropped because it only picks the
                // user table. SqlBulkCopy without column mappings matches by ordinal, so the
                // remaining column order must match the load table.
                sourceDT = iterationDataSet.Tables[0].Clone();

                // Create new table
                sourceDT.Columns["tp_author"].DataType = typeof(string);
                sourceDT.Columns["tp_editor"].DataType = typeof(string);
                sourceDT.Columns.Remove(sourceDT.Columns["siteid"]);

                // Replace IDs with usernames
                foreach (DataRow row in iterationDataSet.Tables[0].Rows)
                {
                    // Each row's site picks its user table. A site with no user table throws
                    // NullReferenceException, and an id missing from the table gives a null author
                    // or editor.
                    Hashtable userList = (Hashtable)hash_userInfo[row["siteid"].ToString()];

                    // Values are added by position, matching the clone's order after siteid is
                    // removed: spid, version, modified, created, author, editor, size.
                    sourceDT.Rows.Add(row["spid"],
                                row["tp_version"],
                                row["tp_modified"],
                                row["tp_created"],
                                (string)userList[row["tp_author"].ToString()],
                                (string)userList[row["tp_editor"].ToString()],
                                row["size"]);
                }
                iterationDataSet.Dispose();

                // Upload data
                cn.Open();

                // The bulk copy uses the shared command timeout and logs every 50,000 rows through
                // s_SqlRowsCopied.
                using (SqlBulkCopy bulkCopy = new System.Data.SqlClient.SqlBulkCopy(cn))
                {
                    bulkCopy.DestinationTableName = @"tab_sharepoint_tree_versions_load";

                    bulkCopy.BulkCopyTimeout = Util.SQLCommandTimeout;
                    bulkCopy.NotifyAfter = 50000;
                    bulkCopy.SqlRowsCopied += new SqlRowsCopiedEventHandler(s_SqlRowsCopied);

                    bulkCopy.WriteToServer(sourceDT);
                    bulkCopy.Close();
                }

                cn.Close();

                sourceDT.Dispose();
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        finally
        {
            cn.Close();

            if (iterationDataSet != null) iterationDataSet.Dispose();
            if (sourceDT != null) sourceDT.Dispose();
        }
    }

    /// <summary>
    /// Refreshes the versions table in four steps. It truncates the load table and reads the newest
    /// modification time already stored. It then uploads newer list item versions, and after those
    /// document versions, from every content database. Finally the copy procedure moves the load
    /// rows into tab_sharepoint_tree_versions.
    /// </summary>
    private void getVersions()
    {
        try
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Start Document Versions", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Truncate sharepoint_tree_versions_load.", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // Clear destination load table
            Util.ExecuteNonQuery(Util.ConnectionString, System.Data.CommandType.StoredProcedure, "stp_sharepoint_tree_versions_load_truncate", CardioLog.API.Util.SQLCommandTimeoutDefault);
            // The last-modified text goes inside the queries' quoted {0} after its quotes are
            // escaped, so only rows after it and before the server's current time are loaded.
            string lastModified = CardioLog.API.Util.ExecuteScalar(Util.ConnectionString, System.Data.CommandType.StoredProcedure, "stp_sharepoint_tree_versions_get_lastmodified");

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Last modified date for tab_sharepoint_tree_versions: " + lastModified, Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // Iterate though each content DB
            foreach (DictionaryEntry OneContentDB in hash_contentDBs)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                    Util.WriteLog("Get listitems for content database: " + hash_contentDBs[OneContentDB.Key.ToString()].ToString(), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null); 

                // Each content database is queried with its own connection string, and its rows
                // are uploaded before the next database is read.
                uploadData(string.Format(this.C_SQL_LISTITEMS_VERSIONS, escapeSqlLiteral(lastModified)), OneContentDB.Key.ToString());
            }

             foreach (DictionaryEntry OneContentDB in hash_contentDBs)
             {
                 if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                     Util.WriteLog("Get docs for content database: " + hash_contentDBs[OneContentDB.Key.ToString()].ToString(), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                 uploadData(string.Format(this.C_SQL_DOCS_AND_PAGES_VERSIONS, escapeSqlLiteral(lastModified)), OneContentDB.Key.ToString());
             }               

            // Copy new versions Stage > Tree
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Copy rows to tab_sharepoint_tree_versions", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // The copy runs once, after every database has been loaded, with
            // Util.SQLCommandTimeout rather than the default timeout used for the truncate.
            Util.ExecuteNonQuery(Util.ConnectionString, System.Data.CommandType.StoredProcedure, "stp_sharepoint_tree_versions_copy", CardioLog.API.Util.SQLCommandTimeout);

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("End Document Versions", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null); 
        }
        catch (Exception ex)
        {
            throw ex;        
        }
    }

    /// <summary>
    /// Loads the webs, lists and items/documents tables, either merged from every content database
    /// or read from the console program's files, builds sorted views over them, then writes the
    /// whole XML tree. On failure it logs, closes the writer, deletes a partly written output file
    /// and rethrows. The three DataSets are disposed either way.
    /// </summary>
    private void getNodes()
    {
        DataSet webds = new DataSet();
        DataSet listsDS = new DataSet();
        DataSet listitemsDS = new DataSet();

        try
        {            
            #region load data sets

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Start SQL execution", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
           
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("START C_SQL_WEBS", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            // SQL mode runs the webs query on each content database and merges the results into
            // one table. view_webs then sorts it on ParentWebId and SiteId, so getWebs can find
            // the children of a web within a site collection with a two-value key.
            if (!useSharePointAPI)
            {
                string databaseQuery = string.Format(this.C_SQL_WEBS);

                foreach (DictionaryEntry OneContentDB in hash_contentDBs)
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                        Util.WriteLog("Content database: " + hash_contentDBs[OneContentDB.Key.ToString()].ToString(), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                    string contentDB = getContentDBConnectionString(OneContentDB.Key.ToString());

                    DataSet tempDS = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, databaseQuery);
                    webds.Merge(tempDS);
                    tempDS.Dispose();
                }
            }
            else
            {
                #region Load Webs table
                
                // API mode builds the webs table by hand. Each line of webs.txt must have these
                // eleven fields in this order, with values that convert to the column types, or
                // Rows.Add throws and the whole tree fails.
                webds.Tables.Add();

                webds.Tables[0].Columns.Add("FullUrl", typeof(string));
                webds.Tables[0].Columns.Add("Title", typeof(string));
                webds.Tables[0].Columns.Add("WebTemplate", typeof(int));
                webds.Tables[0].Columns.Add("Author", typeof(int));
                webds.Tables[0].Columns.Add("TimeCreated", typeof(DateTime));
                webds.Tables[0].Columns.Add("ParentWebId", typeof(string));
                webds.Tables[0].Columns.Add("Id", typeof(string));
                webds.Tables[0].Columns.Add("SiteId", typeof(string));
                webds.Tables[0].Columns.Add("ProvisionConfig", typeof(Int16));
                webds.Tables[0].Columns.Add("Language", typeof(int));
                webds.Tables[0].Columns.Add("WelcomePageUrl", typeof(string));
                                
                string line;
                using (StreamReader sr = new StreamReader(apiOutputDir + _default.WEBS))
                    while ((line = sr.ReadLine()) != null)
                        webds.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));

                #endregion                
            }

            // Not globally applicable
            view_webs = new DataView(webds.Tables[0], "", "ParentWebId, SiteId", DataViewRowState.CurrentRows);


            // Test mode stops after webs: no lists or items are loaded, and getWebs writes no
            // child nodes.
            if (!this.isTestMode)
            {
                #region Load Lists table

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                    Util.WriteLog("START C_SQL_LISTS", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                // Lists are loaded the same two ways, and view_lists is sorted on tp_WebId so
                // getLists can fetch a web's lists by web id.
                if (!useSharePointAPI)
                {
                    string databaseQuery = string.Format(this.C_SQL_LISTS);

                    foreach (DictionaryEntry OneContentDB in hash_contentDBs)
                    {
                        string contentDB = getContentDBConnectionString(OneContentDB.Key.ToString());

                        DataSet tempDS = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, databaseQuery);
                        listsDS.Merge(tempDS);
                        tempDS.Dispose();
                    }
                }
                else
                {
                    // In API mode, each lists.txt line needs these twelve fields in this order.
                    listsDS.Tables.Add();

                    listsDS.Tables[0].Columns.Add("DirName", typeof(string));
                    listsDS.Tables[0].Columns.Add("LeafName", typeof(string));
                    listsDS.Tables[0].Columns.Add("tp_Title", typeof(string));
                    listsDS.Tables[0].Columns.Add("tp_ServerTemplate", typeof(int));
                    listsDS.Tables[0].Columns.Add("tp_Author", typeof(int));
                    listsDS.Tables[0].Columns.Add("tp_Version", typeof(int));
                    listsDS.Tables[0].Columns.Add("tp_Created", typeof(DateTime));
                    listsDS.Tables[0].Columns.Add("tp_Modified", typeof(DateTime));
                    listsDS.Tables[0].Columns.Add("tp_WebId", typeof(string));
                    listsDS.Tables[0].Columns.Add("tp_ID", typeof(string));
                    listsDS.Tables[0].Columns.Add("tp_RootFolder", typeof(string));
                    listsDS.Tables[0].Columns.Add("tp_BaseType", typeof(int));

                    string line;
                    using (StreamReader sr = new StreamReader(apiOutputDir + _default.LISTS))
                        while ((line = sr.ReadLine()) != null)
                            listsDS.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));
                }

                // Not globally applicable
                view_lists = new DataView(listsDS.Tables[0], "", "tp_WebId", DataViewRowState.CurrentRows);

                #endregion


                #region Load AllUserData table

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                    Util.WriteLog("START C_SQL_LISTITEMS", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                if (!useSharePointAPI)
                {
                    string databaseQuery = string.Format(this.C_SQL_LISTITEMS);

                    foreach (DictionaryEntry OneContentDB in hash_contentDBs)
                    {
                        string contentDB = getContentDBConnectionString(OneContentDB.Key.ToString());

                        DataSet tempDS = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, databaseQuery);
                        listitemsDS.Merge(tempDS);
                        tempDS.Dispose();
                    }
                }
                else
                {
                    // List items and documents both go into this one table; view_listitems and
                    // view_docsandpages later split it by ctype.
                    listitemsDS.Tables.Add();
                    listitemsDS.Tables[0].Columns.Add("tp_listid", typeof(string));
                    listitemsDS.Tables[0].Columns.Add("tp_version", typeof(int));
                    listitemsDS.Tables[0].Columns.Add("tp_author", typeof(int));
                    listitemsDS.Tables[0].Columns.Add("tp_modified", typeof(DateTime));
                    listitemsDS.Tables[0].Columns.Add("tp_created", typeof(DateTime));
                    listitemsDS.Tables[0].Columns.Add("tp_dirname", typeof(string));
                    listitemsDS.Tables[0].Columns.Add("tp_leafname", typeof(string));
                    listitemsDS.Tables[0].Columns.Add("ctype", typeof(int));
                    listitemsDS.Tables[0].Columns.Add("title", typeof(string));
                    listitemsDS.Tables[0].Columns.Add("id", typeof(string));
                    listitemsDS.Tables[0].Columns.Add("parentid", typeof(string));

                    string line;
                    using (StreamReader sr = new StreamReader(apiOutputDir + _default.LISTITEMS))
                        while ((line = sr.ReadLine()) != null)
                        {
                            // A line that fails to load as plain strings, for example an empty
                            // version or author that cannot convert to int, is retried with empty
                            // fields at the listItemNulls positions turned into DBNull. A line
                            // that still fails is logged with its tabs shown as '*' and dropped.
                            try
                            {
                                listitemsDS.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));
                            }
                            catch (Exception)
                            {
                                string[] values = line.Split(_default.TAB.ToCharArray());
                                for (int i = 0; i < values.Length; i++)
                                {
                                    if (listItemNulls.Contains(i) && values[i] == "")
                                        listItemValues[i] = System.DBNull.Value;
                                    else
                                        listItemValues[i] = values[i];
                                }

                                try
                                {
                                    listitemsDS.Tables[0].Rows.Add(listItemValues);
                                }
                                catch
                                {
                                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                                        Util.WriteLog("Cannot add row to listitemsDS, values:" + line.Replace('\t', SEPARATOR), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);                        
                                }
                            }
                        }
                }

                #endregion


                #region Load Allusers, AllDocs and PageFields tables


                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                    Util.WriteLog("START C_SQL_DOCS_AND_PAGES", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                // Documents and pages are merged into the same DataSet as list items, so one table
                // and one pair of views cover both.
                if (!useSharePointAPI)
                {
                    string databaseQuery = string.Format(this.C_SQL_DOCS_AND_PAGES);

                    foreach (DictionaryEntry OneContentDB in hash_contentDBs)
                    {
                        string contentDB = getContentDBConnectionString(OneContentDB.Key.ToString());

                        DataSet tempDS = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, databaseQuery);
                        listitemsDS.Merge(tempDS);
                        tempDS.Dispose();
                    }
                }
                else
                {
                    // docs.txt lines go through the same direct-then-fallback parsing as list
                    // items and must follow the same eleven-column layout.
                    string line;
                    using (StreamReader sr = new StreamReader(apiOutputDir + _default.DOCS))
                        while ((line = sr.ReadLine()) != null)
                        {
                            try
                            {
                                listitemsDS.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));
                            }
                            catch (Exception)
                            {
                                string[] values = line.Split(_default.TAB.ToCharArray());
                                for (int i = 0; i < values.Length; i++)
                                {
                                    if (listItemNulls.Contains(i) && values[i] == "")
                                        listItemValues[i] = System.DBNull.Value;
                                    else
                                        listItemValues[i] = values[i];
                                }

                                try
                                {
                                    listitemsDS.Tables[0].Rows.Add(listItemValues);
                                }
                                catch
                                {
                                    if (CardioLog.API.ErrorLoggers.Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                                        Util.WriteLog("Cannot add row to listitemsDS, values:" + line.Replace('\t', SEPARATOR), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
                                }
                            }
                        }
                }

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                    Util.WriteLog("End SQL execution", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                // Not globally applicable
                view_listitems = new DataView(listitemsDS.Tables[0], "ctype NOT IN (" + _default.CTYPE_DOCUMENT + "," + _default.CTYPE_WEBPAGE + "," + _default.CTYPE_WEBPART_PAGE + ")", "parentid", DataViewRowState.CurrentRows);
                // The views split the combined table by ctype, both sorted on parentid.
                // view_listitems holds everything that is not a document or page, folders
                // included. view_docsandpages holds folders, documents, pages and web part pages.
                // Folders appear in both, so either kind of list can recurse into them.
                view_docsandpages = new DataView(listitemsDS.Tables[0], "ctype IN (" + _default.CTYPE_FOLDER + "," + _default.CTYPE_DOCUMENT + "," + _default.CTYPE_WEBPAGE + "," + _default.CTYPE_WEBPART_PAGE + ")", "parentid", DataViewRowState.CurrentRows);

                #endregion
            }


            #endregion


            // The writer targets either the response stream or the configured file; opening the
            // file writer overwrites an existing file.
            if (!outputTreeToFile)
                xml_writer = new XmlTextWriter(Response.OutputStream, System.Text.Encoding.UTF8);
            else
                xml_writer = new XmlTextWriter(s_outputFilePath, System.Text.Encoding.UTF8);

            // start tree
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("Start write document", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            xml_writer.WriteStartDocument();
            xml_writer.WriteStartElement("item");
            xml_writer.WriteElementString("url", "http://moss2007" + s_profile);

            string treeTitle = s_profile == string.Empty ? "MOSS 2007" : "MOSS 2007 - " + s_profile;

            xml_writer.WriteElementString("title", treeTitle);
            xml_writer.WriteElementString("entitytype", ENTITY_TYPE_FOLDER.ToString());
            xml_writer.WriteElementString("owner", string.Empty);
            xml_writer.WriteElementString("version", VERSION_DEFAULT);
            xml_writer.WriteElementString("template", (string)hash_ctypesTemplates[CTYPE_FOLDER.ToString()]);
            xml_writer.WriteStartElement("items");

            // One node per included web app, in Hashtable order. Each holds a Personal Spaces
            // folder with the personal webs of all its sites, followed by the standard webs of
            // those same sites.
            foreach (DictionaryEntry WebAppInfo in hash_webAppsSites)
            {
                // set each Web App node
                xml_writer.WriteStartElement("item");
                xml_writer.WriteElementString("url", hash_webAppsUrl[WebAppInfo.Key.ToString()].ToString());
                xml_writer.WriteElementString("title", hash_webAppsName[WebAppInfo.Key.ToString()].ToString());
                xml_writer.WriteElementString("entitytype", ENTITY_TYPE_FOLDER.ToString());
                xml_writer.WriteElementString("owner", string.Empty);
                xml_writer.WriteElementString("version", VERSION_DEFAULT);
                xml_writer.WriteElementString("template", (string)hash_ctypesTemplates[CTYPE_FOLDER.ToString()]);

                xml_writer.WriteStartElement("items");

                // first, write out the my sites folder if any
                xml_writer.WriteStartElement("item");
                // The Personal Spaces folder is always written, even when no site has personal
                // webs.
                string personalSpacesUrl = hash_webAppsUrl[WebAppInfo.Key].ToString()+"/PersonalSpaces";
                xml_writer.WriteElementString("url", personalSpacesUrl);
                xml_writer.WriteElementString("title", "Personal Spaces");
                xml_writer.WriteElementString("entitytype", ENTITY_TYPE_FOLDER.ToString());
                xml_writer.WriteElementString("owner", string.Empty);
                xml_writer.WriteElementString("version", VERSION_DEFAULT);
                xml_writer.WriteElementString("template", (string)hash_ctypesTemplates[CTYPE_FOLDER.ToString()]);

                xml_writer.WriteStartElement("items");

                // get personal sites
                foreach (string siteID in (ArrayList)WebAppInfo.Value)
                {
                    // getWebs reads the site id from s_siteIDHolder, so it is set before each
                    // call; the empty string is the parent key passed for a site's top-level webs.
                    s_siteIDHolder = siteID;
                    getWebs(new object[] { "", s_siteIDHolder }, true);
                }

                // Closes the Personal Spaces items and item elements.
                xml_writer.WriteEndElement();
                xml_writer.WriteEndElement();


                // now the standard sites (Everything except for the Personal Site Folder, which itself is
                // treated as though it was an empty site
                foreach (string siteID in (ArrayList)WebAppInfo.Value)
                {
                    s_siteIDHolder = siteID;
                    getWebs(new object[] { "", s_siteIDHolder }, false);
                }

                // Closes the web app's items and item elements.
                xml_writer.WriteEndElement();
                xml_writer.WriteEndElement();
            }

            // end tree
            xml_writer.WriteEndElement();
            xml_writer.WriteEndElement();
            xml_writer.WriteEndDocument();

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                Util.WriteLog("End write document", Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

            xml_writer.Close();
        }
        catch (Exception ex)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

            // Closing the writer first releases the output file so it can be deleted.
            xml_writer.Close();

            // delete the old sitemap
            try
            {
                // A partly written output file is deleted, so a failed run leaves no tree file. A
                // delete failure is only logged, and the original exception is rethrown.
                if (outputTreeToFile && File.Exists(s_outputFilePath))
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                        Util.WriteLog("Deleting file: " + s_outputFilePath, Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                    File.Delete(s_outputFilePath);
                }
            }
            catch (Exception ex2)
            {
                /*Only focus on main exception*/

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    Util.WriteLog(ex2.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex2.StackTrace);
            }

            throw ex;
        }
        finally
        {
            webds.Dispose();
            listsDS.Dispose();
            listitemsDS.Dispose();
        }
    }

    /// <summary>
    /// Writes every web matching filter (parent web id, site id) whose template is, or is not, the
    /// personal-space template. Under each web it writes its lists, its child webs (personal first,
    /// then standard) and its pages outside any list, recursing down the web hierarchy. filter must
    /// match view_webs' sort columns in order.
    /// </summary>
    private void getWebs(object[] filter, bool isPersonalSpace)
    {
        // RowFilter on the shared view is set on every call, recursive ones included, so the
        // filter is reapplied before each FindRows.
        if (isPersonalSpace)
            view_webs.RowFilter = @"WebTemplate = " + _default.CTYPE_PERSONAL_SPACE;
        else
            view_webs.RowFilter = @"WebTemplate <> " + _default.CTYPE_PERSONAL_SPACE;

        DataRowView[] records = view_webs.FindRows(filter);

        if (records.Length > 0)
        {
            foreach (DataRowView currentWeb in records)
            {
                // An empty welcome page URL falls back to default.aspx.
                string welcomePageUrl = DEFAULT_PAGE;
                if (currentWeb["WelcomePageUrl"].ToString().Length > 0)
                    welcomePageUrl = currentWeb["WelcomePageUrl"].ToString();

                string listParentId = currentWeb["Id"].ToString();

                string webUrl;

                if (!useSharePointAPI)
                {
                    string siteUrl = (string)hash_sites[s_siteIDHolder];
                    string pageUrl = @"/" + currentWeb["FullUrl"].ToString() + @"/" + welcomePageUrl;
                    pageUrl = pageUrl.Replace("//", "/");
                    webUrl = siteUrl + pageUrl;
                }
                else
                {
                    webUrl = currentWeb["FullUrl"].ToString() + @"/" + welcomePageUrl;
                }


                // getLists and getListItems read these holders: the URL to skip the web's own
                // page, and the language for template lookups.
                s_webUrlHolder = webUrl;
                s_languageHolder = currentWeb["Language"].ToString();

                // The owner is the author's login from the site's user table. An unknown author id
                // gives null, which WriteElementString writes as an empty element; a site missing
                // from hash_userInfo throws.
                Hashtable hash_userInfo_site = (Hashtable)hash_userInfo[s_siteIDHolder];
                string owner = (string)hash_userInfo_site[currentWeb["Author"].ToString()];

                // set each folder node
                xml_writer.WriteStartElement("item");
                xml_writer.WriteElementString("url", webUrl);
                xml_writer.WriteElementString("title", currentWeb["Title"].ToString());
                xml_writer.WriteElementString("entitytype", getEntityTypeID(currentWeb["WebTemplate"].ToString(), CTYPE_GROUP_WEB));
                xml_writer.WriteElementString("owner", owner);
                xml_writer.WriteElementString("version", VERSION_DEFAULT);
                // The template key combines the language, the web template and the provisioning
                // configuration.
                xml_writer.WriteElementString("template", getTemplate(s_languageHolder, currentWeb["WebTemplate"].ToString(), currentWeb["ProvisionConfig"].ToString(), CTYPE_GROUP_WEB));
                xml_writer.WriteElementString("created", DateTime.Parse(currentWeb["TimeCreated"].ToString()).ToString("s", dtfi_info));

                // spid and size are written only in SQL mode; an error while reading them is
                // swallowed, so the node still gets its children.
                try
                {
                    if (!useSharePointAPI)
                    {
                        if (currentWeb["id"] != null)
                            xml_writer.WriteElementString("spid", currentWeb["id"].ToString());

                        if (currentWeb["size"] != null)
                            xml_writer.WriteElementString("size", currentWeb["size"].ToString());
                    }
                }
                catch { }

                // A fresh URL set per web dedupes items across all of this web's lists and its
                // pages outside any list.
                if (!isTestMode)
                {
                    // used to identify and remove multi-instance nodes
                    Dictionary<string, string> listItemUrls = new Dictionary<string, string>();

                    // always plug the lists
                    xml_writer.WriteStartElement("items");
                    // Children order inside the web's items element: the Lists folder, personal
                    // child webs, standard child webs, then pages outside any list, fetched by web
                    // id and grouped under a Pages folder.
                    getLists(listParentId, webUrl, ref listItemUrls);

                    // always plug the child webs
                    getWebs(new object[] { listParentId, s_siteIDHolder }, true);
                    getWebs(new object[] { listParentId, s_siteIDHolder }, false);


                    // get pages with no list               
                    getListItems(currentWeb["Id"].ToString(), false, true, webUrl, "Pages", ref listItemUrls, null);

                    xml_writer.WriteEndElement();
                }

                // close off the web site
                xml_writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// Writes a Lists folder under the web and, inside it, one node per list found by web id, each
    /// with its items or documents. Nothing is written when the web has no lists.
    /// </summary>
    private void getLists(string filter, string webUrl, ref Dictionary<string, string> listItemUrls)
    {
        DataRowView[] records = view_lists.FindRows(filter);

        if (records.Length > 0)
        {
            xml_writer.WriteStartElement("item");
            string remoteUrl = webUrl + @"/" + "Lists";
            xml_writer.WriteElementString("url", remoteUrl);
            xml_writer.WriteElementString("title", "Lists");
            xml_writer.WriteElementString("entitytype", ENTITY_TYPE_FOLDER.ToString());
            xml_writer.WriteElementString("owner", string.Empty);
            xml_writer.WriteElementString("version", VERSION_DEFAULT);
            xml_writer.WriteElementString("template", (string)hash_ctypesTemplates[CTYPE_FOLDER.ToString()]);
            xml_writer.WriteStartElement("items");

            foreach (DataRowView currentList in records)
            {
                string listUrl;

                // SQL mode builds the list URL from the site URL, DirName and the view page
                // LeafName, plus a listUrl without the leaf for item links. API mode appends
                // LeafName directly to the site URL and passes an empty listUrl.
                if (!useSharePointAPI)
                {
                    remoteUrl = (string)hash_sites[s_siteIDHolder] + @"/" + currentList["DirName"].ToString() + @"/" + currentList["LeafName"].ToString();
                    listUrl = (string)hash_sites[s_siteIDHolder] + @"/" + currentList["DirName"].ToString();
                }
                else
                {
                    remoteUrl = (string)hash_sites[s_siteIDHolder] + currentList["LeafName"].ToString();
                    listUrl = string.Empty;
                }

                // only write this list if no duplicate was found
                if (!urls.ContainsKey(remoteUrl.ToLower()))
                {
                    // The lower-cased URL is recorded before writing; a list already written
                    // elsewhere in the run is skipped together with its items.
                    urls.Add(remoteUrl.ToLower(), null);

                    Hashtable hash_userInfo_site = (Hashtable)hash_userInfo[s_siteIDHolder];
                    string owner = (string)hash_userInfo_site[currentList["tp_Author"].ToString()];
                    // tp_BaseType 1 routes to view_docsandpages, and any other base type routes to
                    // view_listitems with listUrl as the link prefix. Both look up children of the
                    // list's root folder id. The cast needs an int value, so a null base type
                    // throws.
                    int tp_BaseType = (int)currentList["tp_BaseType"];

                    // set each list node
                    xml_writer.WriteStartElement("item");
                    xml_writer.WriteElementString("url", remoteUrl);
                    xml_writer.WriteElementString("title", currentList["tp_Title"].ToString());
                    xml_writer.WriteElementString("entitytype", ENTITY_TYPE_LIST.ToString());
                    xml_writer.WriteElementString("owner", owner);
                    xml_writer.WriteElementString("version", currentList["tp_Version"].ToString());
                    // List templates are looked up as language_-1_servertemplate, e.g.
                    // 1033_-1_101, falling back to the unknown-list template.
                    xml_writer.WriteElementString("template", getTemplate(s_languageHolder, "-1", currentList["tp_ServerTemplate"].ToString(), CTYPE_GROUP_LIST));
                    xml_writer.WriteElementString("created", DateTime.Parse(currentList["tp_Created"].ToString()).ToString("s", dtfi_info));
                    xml_writer.WriteElementString("modified", DateTime.Parse(currentList["tp_Modified"].ToString()).ToString("s", dtfi_info));

                    try
                    {
                        if (!useSharePointAPI)
                        {
                            if (currentList["id"] != null)
                                xml_writer.WriteElementString("spid", currentList["id"].ToString());

                            if (currentList["size"] != null)
                                xml_writer.WriteElementString("size", currentList["size"].ToString());
                        }
                    }
                    catch { }

                    // get list items
                    xml_writer.WriteStartElement("items");

                    // Get list items in case of:
                    // 1. Standard list (view_listitems)
                    // 2. Document Library (view_docsandpages)
                    if (tp_BaseType == 1)
                        getListItems(currentList["tp_RootFolder"].ToString(), false, true, remoteUrl, null, ref listItemUrls, null);

                    else
                        getListItems(currentList["tp_RootFolder"].ToString(), true, false, remoteUrl, null, ref listItemUrls, listUrl);

                    // close off the list
                    xml_writer.WriteEndElement();
                    xml_writer.WriteEndElement();
                }
            }

            // close off the folder
            xml_writer.WriteEndElement();
            xml_writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Writes the children of one parent id from one view. listitems alone selects view_listitems,
    /// docsandpages alone selects view_docsandpages, and any other combination finds nothing. An
    /// optional containingFolder wraps the children in a grouping folder node, and folders recurse
    /// with their own id. Returns whether any rows were found, duplicates included.
    /// </summary>
    private bool getListItems(string filter, bool listitems, bool docsandpages, string parentUrl, string containingFolder, ref Dictionary<string, string> listItemUrls, string listUrl)
    {
        bool sublevelItemsFound = false;

        DataRowView[] records = new DataRowView[0];

        if (listitems && !docsandpages)
            records = view_listitems.FindRows(filter);

        if (!listitems && docsandpages)
            records = view_docsandpages.FindRows(filter);

        if (records.Length > 0)
        {
            sublevelItemsFound = true;

            if (containingFolder != null)
            {
                // adding grouping folder
                xml_writer.WriteStartElement("item");
                xml_writer.WriteElementString("url", parentUrl + @"/" + containingFolder);
                xml_writer.WriteElementString("title", containingFolder);
                xml_writer.WriteElementString("entitytype", ENTITY_TYPE_FOLDER.ToString());
                xml_writer.WriteElementString("owner", string.Empty);
                xml_writer.WriteElementString("version", VERSION_DEFAULT);
                xml_writer.WriteElementString("template", (string)hash_ctypesTemplates[CTYPE_FOLDER.ToString()]);
                xml_writer.WriteStartElement("items");
            }

            foreach (DataRowView currentItem in records)
            {
                try
                {
                    Hashtable hash_userInfo_site = (Hashtable)hash_userInfo[s_siteIDHolder];
                    string owner = (string)hash_userInfo_site[currentItem["tp_Author"].ToString()];
                    string itemURL = String.Empty;

                    // Folder links point at the parent's URL with a RootFolder query, e.g.
                    // .../AllItems.aspx?RootFolder=/sites/hr/Lists/Tasks/Sub. The recursion keeps
                    // the same parentUrl, so nested folders also hang off the list's URL.
                    if (currentItem["ctype"].ToString() == CTYPE_FOLDER.ToString())
                    {
                        if (!useSharePointAPI)
                            itemURL = parentUrl + @"?RootFolder=/" + currentItem["tp_DirName"].ToString() + @"/" + currentItem["tp_LeafName"].ToString();
                        else
                            itemURL = parentUrl + "?RootFolder=" + currentItem["tp_LeafName"].ToString();
                    }
                    else
                    {
                        if (!useSharePointAPI)
                        {
                            string webPrefix = string.Empty;

                            // Documents link to siteURL/DirName/LeafName. List items use
                            // listUrl/LeafName, where LeafName is already a display link: e.g.
                            // listUrl .../Lists/Tasks with DispForm.aspx?ID=5 gives
                            // .../Lists/Tasks/DispForm.aspx?ID=5. With listitems and a null
                            // listUrl, the URL stays empty.
                            if (docsandpages)
                                itemURL = (string)hash_sites[s_siteIDHolder] + @"/" + currentItem["tp_DirName"].ToString() + @"/" + currentItem["tp_LeafName"].ToString();

                            else if (listitems && listUrl != null)
                            {
                                webPrefix = listUrl;
                                webPrefix = webPrefix == string.Empty ? string.Empty : webPrefix + @"/";

                                itemURL = webPrefix + currentItem["tp_LeafName"].ToString();
                            }
                        }
                        else
                        {
                            // API mode appends LeafName to the site URL for every non-folder row.
                            itemURL = (string)hash_sites[s_siteIDHolder] + currentItem["tp_LeafName"].ToString();
                        }
                    }

                    // only write this list item if no duplicate nodes are found
                    if (listItemUrls.ContainsKey(itemURL.ToLower()))
                        continue;

                    // if folder or item of interest
                    listItemUrls.Add(itemURL.ToLower(), null);

                    //don't want default.aspx showing up a second time as an XML node
                    if (itemURL.ToLower() == s_webUrlHolder.ToLower())
                        continue;


                    // Only URLs not yet seen in this web get here. The web's own page URL is
                    // recorded but not written, so it does not appear twice.
                    xml_writer.WriteStartElement("item");
                    xml_writer.WriteElementString("url", itemURL);

                    // The title falls back to the leaf name; in API mode only the part after the
                    // last slash is kept, e.g. Shared/Docs/a.docx gives a.docx.
                    if (currentItem["title"].ToString() != string.Empty)
                    {
                        xml_writer.WriteElementString("title", currentItem["title"].ToString());
                    }
                    else if (!useSharePointAPI)
                    {
                        xml_writer.WriteElementString("title", currentItem["tp_LeafName"].ToString());
                    }
                    else
                    {
                        string title = currentItem["tp_LeafName"].ToString();

                        int lastSlash = title.LastIndexOf("/");

                        if (lastSlash > -1)
                        {
                            title = title.Substring(lastSlash + 1);
                        }

                        xml_writer.WriteElementString("title", title);
                    }

                    // Items pass no group, so an unmapped ctype gets entity type 99 and the
                    // unknown-item template.
                    xml_writer.WriteElementString("entitytype", getEntityTypeID(currentItem["ctype"].ToString(), null));
                    xml_writer.WriteElementString("owner", owner);
                    xml_writer.WriteElementString("version", currentItem["tp_Version"].ToString());
                    xml_writer.WriteElementString("template", getTemplate(currentItem["ctype"].ToString(), null));
                    xml_writer.WriteElementString("created", DateTime.Parse(currentItem["tp_Created"].ToString()).ToString("s", dtfi_info));
                    xml_writer.WriteElementString("modified", DateTime.Parse(currentItem["tp_Modified"].ToString()).ToString("s", dtfi_info));

                    // spid, size and editor are written only in SQL mode; errors here, such as a
                    // missing column, are swallowed.
                    try
                    {
                        if (!useSharePointAPI)
                        {
                            xml_writer.WriteElementString("spid", currentItem["id"].ToString());

                            if (currentItem["size"] != null)
                                xml_writer.WriteElementString("size", currentItem["size"].ToString());

                            if (currentItem["tp_editor"] != null)
                            {
                                string editor = (string)hash_userInfo_site[currentItem["tp_editor"].ToString()];
                                xml_writer.WriteElementString("editor", editor);
                            }
                        }
                    }
                    catch { }

                    // A folder's children are written inside its own items element by recursing
                    // with the folder's AllDocs id as parentid, without a grouping folder.
                    if (currentItem["ctype"].ToString() == CTYPE_FOLDER.ToString())
                    {
                        xml_writer.WriteStartElement("items");
                        getListItems(currentItem["id"].ToString(), listitems, docsandpages, parentUrl, null, ref listItemUrls, listUrl);
                        xml_writer.WriteEndElement();
                    }

                    xml_writer.WriteEndElement();
                }

                catch (IndexOutOfRangeException ex)
                {
                    // An IndexOutOfRangeException ends processing of that row and the loop
                    // continues with the next; other exceptions propagate.
                    string error = ex.Message;
                }
            }
        }

        // close off the folder
        if (records.Length > 0 && containingFolder != null)
        {
            // Closes the grouping folder's items and item elements, only when they were opened
            // above.
            xml_writer.WriteEndElement();
            xml_writer.WriteEndElement();
        }

        return sublevelItemsFound;
    }

    /// <summary>
    /// Builds hash_userInfo, mapping site id to a Hashtable of user id text to login, from UserInfo
    /// in every content database or from users.txt. The first login seen for a site and id is kept,
    /// and later duplicates are ignored.
    /// </summary>
    private void getUserInfo()
    {
        hash_userInfo = new Hashtable();

        DataSet userInfoDS = new DataSet();

        try
        {
            if (!useSharePointAPI)
            {
                string databaseQuery = string.Format(C_SQL_USER_INFO);

                foreach (DictionaryEntry OneContentDB in hash_contentDBs)
                {
                    string contentDB = getContentDBConnectionString(OneContentDB.Key.ToString());

                    DataSet tempDS = CardioLog.API.Util.ExecuteDataSet(contentDB, System.Data.CommandType.Text, databaseQuery);
                    userInfoDS.Merge(tempDS);
                    tempDS.Dispose();
                }
            }
            else
            {
                // Each users.txt line needs site id, numeric user id and login, in that order.
                userInfoDS.Tables.Add();
                userInfoDS.Tables[0].Columns.Add("tp_SiteID", typeof(string));
                userInfoDS.Tables[0].Columns.Add("tp_ID", typeof(int));
                userInfoDS.Tables[0].Columns.Add("tp_Login", typeof(string));


                string line;
                using (StreamReader sr = new StreamReader(apiOutputDir + _default.USERS))
                    while ((line = sr.ReadLine()) != null)
                        userInfoDS.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));               
            }

            foreach (DataRow r in userInfoDS.Tables[0].Rows)
            {
                string tp_SiteID = r["tp_SiteID"].ToString();
                if (hash_userInfo[tp_SiteID] == null)
                {
                    Hashtable ht = new Hashtable();
                    ht.Add(r["tp_ID"].ToString(), r["tp_Login"].ToString());
                    hash_userInfo.Add(tp_SiteID, ht);
                }
                else
                {
                    Hashtable ht = (Hashtable)hash_userInfo[tp_SiteID];
                    if (!ht.ContainsKey(r["tp_ID"].ToString()))
                        ht.Add(r["tp_ID"].ToString(), r["tp_Login"].ToString());
                }
            }
        }
        catch (Exception ex)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

            throw ex;
        }
        finally
        {
            userInfoDS.Dispose();
        }
    }

    /// <summary>
    /// Fills the web app, site and content database lookups. SQL mode reads the config database
    /// site map and keeps only web apps with an alternate URL in the included list. API mode reads
    /// webapps.txt and keeps every listed app. SQL mode throws when no app matches.
    /// </summary>
    private void getSiteMap()
    {
        al_webAppsIdExcluded = new ArrayList();
        hash_webAppsName = new Hashtable();
        hash_webAppsUrl = new Hashtable();
        hash_webAppsSites = new Hashtable();
        hash_contentDBs = new Hashtable();
        hash_contentDbServers = new Hashtable();
        hash_sites = new Hashtable();

        if (!useSharePointAPI)
        {
            sitemapDS = new DataSet();
            string sitemapQuery = String.Format(C_SQL_SITE_MAP);

            try
            {
                // load the site map data set                
                sitemapDS = CardioLog.API.Util.ExecuteDataSet(s_configDBCon, System.Data.CommandType.Text, sitemapQuery);

                foreach (DataRow sitemapDR in sitemapDS.Tables[0].Rows)
                {
                    // get the properties from the map record
                    string webAppId = sitemapDR["ApplicationId"].ToString();
                    string sitePath = sitemapDR["Path"].ToString();
                    string contentDBId = sitemapDR["DatabaseId"].ToString();
                    string contentDBName = sitemapDR["DatabaseName"].ToString();
                    string dbInstanceName = sitemapDR["DbInstanceName"].ToString();
                    string dbServerName = sitemapDR["DbServerName"].ToString();
                    string thisSiteID = sitemapDR["SiteId"].ToString();
                    string webAppName = sitemapDR["AppName"].ToString();
                    // HostHeaderIsSiteName must be text Convert.ToBoolean accepts, such as True or
                    // False.
                    bool hostHeaderSiteName = System.Convert.ToBoolean(sitemapDR["HostHeaderIsSiteName"].ToString());

                    // determine if this web app is excluded
                    if (!al_webAppsIdExcluded.Contains(webAppId))
                    {
                        // get and verify the webapp URL
                        if (hash_webAppsUrl[webAppId] == null)
                        {
                            // send the public AAM URLs to the config database
                            string altURLCollectionPath = "//fld[@name='m_AlternateUrlCollection']";

                            // The first row seen for a web app resolves its URL. The
                            // m_AlternateUrlCollection field of the app's properties holds an
                            // object id, and that object's collection XML gives the response URLs
                            // compared with the included list.
                            string alternateUrlCollection = Util.GetTextNode(sitemapDR["AppProperties"].ToString(), altURLCollectionPath);

                            // return a collection of the URLs from the collection object
                            ArrayList altUrlCollection = getResponseUrls(alternateUrlCollection);

                            // verbose log the public AAM URLs for this web app
                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (string s in altUrlCollection)
                                {
                                    sb.Append(s + ",");
                                }

                                Util.WriteLog("Request URIs for Web App '" + webAppName + "': " + sb.ToString(), Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);
                            }

                            // The first case-insensitive match wins, and the alternate URL's own
                            // spelling is stored. With no match the app is recorded as excluded,
                            // and this row and its later rows are skipped.
                            bool foundUrl = false;
                            // loop through the public URLs ...
                            foreach (string altUrl in altUrlCollection)
                            {
                                // ... and the public names that were passed in the querystring from SP2007Tree.aspx
                                foreach (string spDeployUrl in arr_webAppsUrlIncluded)
                                {
                                    if (altUrl.ToLower() == spDeployUrl.ToLower())
                                    {
                                        hash_webAppsUrl[webAppId] = altUrl;
                                        foundUrl = true;
                                        break;
                                    }
                                }
                                if (foundUrl)
                                    break;
                            }

                            // if the web app is not in use, go to the next record and skip all children records
                            if (!foundUrl)
                            {
                                al_webAppsIdExcluded.Add(webAppId);
                                continue;
                            }
                        }

                        if (hash_webAppsName[webAppId] == null)
                            hash_webAppsName.Add(webAppId, webAppName);

                        if (hash_contentDBs[contentDBId] == null)
                            hash_contentDBs.Add(contentDBId, contentDBName);


                        // The server name gets \instance only when an instance name exists, e.g.
                        // SQL1 with INST gives SQL1\INST, and SQL1 with an empty instance gives
                        // SQL1.
                        string dbInstance = dbInstanceName == string.Empty ? @"" : @"\" + dbInstanceName;
                        string contentDbServer = dbServerName + dbInstance;

                        if (!hash_contentDbServers.ContainsKey(contentDBId))
                        {
                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Verbose))
                                Util.WriteLog("Add Content DB: " + contentDbServer + @":" + contentDBName, Log.LogLevelTypes.Verbose, Log.LogStatusTypes.Info, null);

                            hash_contentDbServers.Add(contentDBId, contentDbServer);
                        }
                        if (hash_sites[thisSiteID] == null)
                        {
                            string siteUrl;

                            if (hostHeaderSiteName)
                            {
                                siteUrl = sitePath;

                                if (!siteUrl.ToLower().StartsWith(@"http"))
                                {
                                    string webAppUrl = (string)hash_webAppsUrl[webAppId];
                                    if (webAppUrl.ToLower().StartsWith(@"https"))
                                        siteUrl = @"https://" + siteUrl;
                                    else
                                        siteUrl = @"http://" + siteUrl;
                                }
                            }
                            else
                            {
                                siteUrl = (string)hash_webAppsUrl[webAppId];
                            }
                            hash_sites.Add(thisSiteID, siteUrl);
                        }

                        // Site ids are appended per app in row order without a duplicate check.
                        // After the loop, having no resolved web app URL means nothing matched,
                        // and an exception is thrown.
                        if (hash_webAppsSites[webAppId] == null)
                        {
                            ArrayList subSites = new ArrayList();
                            subSites.Add(thisSiteID);
                            hash_webAppsSites.Add(webAppId, subSites);
                        }
                        else
                        {
                            ArrayList subSites = (ArrayList)hash_webAppsSites[webAppId];
                            subSites.Add(thisSiteID);
                        }
                    }
                }

                // throw an error if no web apps were found
                if (hash_webAppsUrl.Count == 0)
                    throw new Exception("No web applications (virtual servers) found. Did you enter a star(*) seperated list of public Urls in Web.config?");

            }
            catch (Exception ex)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

                throw ex;
            }
        }
        else
        {
            // Each webapps.txt line holds site id, site URL, app name and app id. The first site
            // URL seen for an app becomes the app URL, and each site id is added once per app.
            DataSet siteMapDS = new DataSet();

            try
            {
                siteMapDS.Tables.Add();
                siteMapDS.Tables[0].Columns.Add("siteID", typeof(string));
                siteMapDS.Tables[0].Columns.Add("siteUrl", typeof(string));
                siteMapDS.Tables[0].Columns.Add("appName", typeof(string));
                siteMapDS.Tables[0].Columns.Add("appID", typeof(string));

                string line;
                using (StreamReader sr = new StreamReader(apiOutputDir + _default.WEBAPPS))
                    while ((line = sr.ReadLine()) != null)
                        siteMapDS.Tables[0].Rows.Add(line.Split(_default.TAB.ToCharArray()));


                foreach (DataRow site in siteMapDS.Tables[0].Rows)
                {
                    string thisSiteID = site["siteID"].ToString();
                    string siteUrl = site["siteUrl"].ToString();
                    string webAppName = site["appName"].ToString();
                    string webAppID = site["appID"].ToString();

                    // fill app URLs and names
                    if (hash_webAppsUrl[webAppID] == null)
                        hash_webAppsUrl.Add(webAppID, siteUrl);

                    if (hash_webAppsName[webAppID] == null)
                        hash_webAppsName.Add(webAppID, webAppName);

                    if (hash_sites[thisSiteID] == null)
                        hash_sites.Add(thisSiteID, siteUrl);

                    // populate all sites per web app                    
                    if (hash_webAppsSites[webAppID] == null)
                    {
                        ArrayList subSites = new ArrayList();
                        subSites.Add(thisSiteID);
                        hash_webAppsSites.Add(webAppID, subSites);
                    }
                    else
                    {
                        ArrayList subSites = (ArrayList)hash_webAppsSites[webAppID];
                        if (!subSites.Contains(thisSiteID))
                            subSites.Add(thisSiteID);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                    Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

                throw ex;
            }
            finally
            {
                if (siteMapDS != null)
                    siteMapDS.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the Default zone request URI of an alternate URL collection object. It loads the
    /// object's Properties XML and selects the m_RequestUri of the entry whose m_Zone is Default.
    /// </summary>
    private string getDefaultUrl(string urlCollectionObjectID)
    {
        try
        {
            string sqlAltURLCollection = String.Format(C_SQL_ALTERNATE_URL_COLLECTION, escapeSqlLiteral(urlCollectionObjectID));

            String urlCollXmlField = CardioLog.API.Util.ExecuteScalar(s_configDBCon, System.Data.CommandType.Text, sqlAltURLCollection);

            string defaultRequestURIPath = "//fld[@name='m_Urls']/fld/object[fld[@name='m_Zone'][text()='Default']]/sFld[@name='m_RequestUri']";

            return Util.GetTextNode(urlCollXmlField, defaultRequestURIPath);
        }

        catch (Exception ex)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

            throw ex;
        }
    }

    /// <summary>
    /// Loads an alternate URL collection's Properties XML by object id and returns every Uri-typed
    /// m_RequestUri under m_ResponseUrls as a list of strings.
    /// </summary>
    private ArrayList getResponseUrls(string urlCollectionObjectID)
    {
        try
        {
            string sqlAltURLCollection = String.Format(C_SQL_ALTERNATE_URL_COLLECTION, escapeSqlLiteral(urlCollectionObjectID));

            String urlCollXmlField = CardioLog.API.Util.ExecuteScalar(s_configDBCon, System.Data.CommandType.Text, sqlAltURLCollection);

            string responseURIPath = "//fld[@name='m_ResponseUrls']//sFld[@type='Uri'][@name='m_RequestUri']";

            return CardioLog.API.Util.GetTextNodes(urlCollXmlField, responseURIPath);
        }

        catch (Exception ex)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Error))
                Util.WriteLog(ex.Message, Log.LogLevelTypes.Error, Log.LogStatusTypes.Failure, ex.StackTrace);

            throw ex;
        }
    }

    /// <summary>
    /// Maps a ctype or web template id to an entity type from cTypesMap. Unmapped ids fall back by
    /// group: WEB gives 1, LIST gives 2, and anything else, including null for items, gives 99.
    /// </summary>
    private string getEntityTypeID(string ctypeID, string ctypeGroup)
    {
        if (hash_ctypesEntities[ctypeID] == null)
        {
            switch (ctypeGroup)
            {
                case CTYPE_GROUP_WEB:
                    return ENTITY_TYPE_SITE.ToString();

                case CTYPE_GROUP_LIST:
                    return ENTITY_TYPE_LIST.ToString();

                default:
                    return ENTITY_TYPE_UNKNOWN.ToString();
            }
        }
        else
        {
            return hash_ctypesEntities[ctypeID].ToString();
        }
    }

    /// <summary>
    /// Looks up an item template by ctype; unmapped ids fall back to the template stored under -8.
    /// </summary>
    private string getTemplate(string ctypeID, string ctypeGroup)
    {
        if (hash_ctypesTemplates[ctypeID] == null)
        {
            return (string)hash_ctypesTemplates[CTYPE_UNKNOWN_TYPE.ToString()];
        }

        return hash_ctypesTemplates[ctypeID].ToString();
    }

    /// <summary>
    /// Looks up a web or list template under the key language_template_configuration, e.g. 1033_1_0
    /// for a web. A miss falls back to the unknown web (-7), list (-6) or item (-8) template from
    /// cTypesMap.
    /// </summary>
    private string getTemplate(string language, string template, string configuration, string ctypeGroup)
    {
        // try to load the template from the template dictionary
        string resolvedTemplate = string.Format("{0}_{1}_{2}", language, template, configuration);

        if (spTemplates.Templates.Contains(resolvedTemplate))
        {
            return spTemplates.Templates[resolvedTemplate].ToString();
        }

        switch (ctypeGroup)
        {
            case CTYPE_GROUP_WEB:
                return (string)hash_ctypesTemplates[CTYPE_UNKNOWN_WEB_TYPE.ToString()];
            case CTYPE_GROUP_LIST:
                return (string)hash_ctypesTemplates[CTYPE_UNKNOWN_LIST_TYPE.ToString()];
            default:
                return (string)hash_ctypesTemplates[CTYPE_UNKNOWN_TYPE.ToString()];
        }
    }

    private void getIncludedWebApps()
    {
        arr_webAppsUrlIncluded = publicUrls.Split(SEPARATOR);
    }

    /// <summary>
    /// Selects which connection string getConnectionString builds.
    /// </summary>
    private enum SharePointDbType
    {
        config,
        content
    }
    #endregion
    #endregion
}
