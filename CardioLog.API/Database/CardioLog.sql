-- The CardioLog database: tables, the stored procedures the code calls, and seed rows.
-- Plain T-SQL that SQL Server and the SQL stand-in (stubs/SqlServer) both run.

-- Settings and handlers ------------------------------------------------------------------

CREATE TABLE tab_settings (
	section nvarchar(100) NOT NULL,
	[key] nvarchar(100) NOT NULL,
	value nvarchar(4000) NULL,
	CONSTRAINT pk_settings PRIMARY KEY (section, [key])
)
GO

CREATE PROCEDURE stp_settings_set @section nvarchar(100), @key nvarchar(100), @value nvarchar(4000)
AS
IF EXISTS (SELECT 1 FROM tab_settings WHERE section = @section AND [key] = @key)
	UPDATE tab_settings SET value = @value WHERE section = @section AND [key] = @key
ELSE
	INSERT INTO tab_settings (section, [key], value) VALUES (@section, @key, @value)
GO

CREATE TABLE tab_handlers (
	handlerId int NOT NULL PRIMARY KEY,
	handlerName nvarchar(100) NOT NULL UNIQUE,
	handlerFriendlyName nvarchar(200) NULL,
	handlerDLLName nvarchar(400) NOT NULL,
	className nvarchar(200) NOT NULL,
	logFile nvarchar(200) NULL
)
GO

CREATE TABLE tab_handlers_params (
	handlerId int NOT NULL,
	paramName nvarchar(100) NOT NULL,
	paramValue nvarchar(4000) NULL,
	CONSTRAINT pk_handlers_params PRIMARY KEY (handlerId, paramName)
)
GO

CREATE TABLE tab_handlers_instances (
	instanceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	handlerId int NOT NULL UNIQUE,
	scheduleType int NOT NULL,
	miliseconds bigint NOT NULL
)
GO

-- Scheduling service: settings, the handlers and the CPU sampling schedule ----------------
-- Maintenance/LogFilesPath (the log folder, ending in a separator) is written by start.sh, as it depends on where
-- the product is; the handlers' DLL path is relative to the scheduling service's folder (its working directory).

INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'MaxLogFileSizeInMegabytes', '10')
GO

INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (1, 'Maintenance', 'Maintenance Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.Maintenance', 'Maintenance.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (2, 'CPUAgent', 'CPU Usage Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.CPUAgent', 'CPUAgent.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (3, 'OffsiteAgent', 'Offsite Usage Data Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.OffsiteAgent', 'OffsiteAgent.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (4, 'CardioLogScheduler', 'Report Scheduling Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.CardioLogScheduler', 'CardioLogScheduler.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (5, 'CategoryAgent', 'User Categories Updates Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.CategoryAgent', 'CategoryAgent.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (6, 'OMAgent', 'Portal Tree Updates Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.OMAgent', 'OMAgent.log')
INSERT INTO tab_handlers (handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile) VALUES (7, 'ADAgent', 'Active Directory Updates Service', 'CardioLog.Services.SystemServices.dll', 'CardioLog.Services.SystemServices.ADAgent', 'ADAgent.log')
GO

-- CPUAgent samples the CPU every minute (schedule type 0 = Interval) and stores the average every 10 minutes.
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (2, 'verbose', '0')
INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (2, 0, 60000)
GO

-- Events ----------------------------------------------------------------------------------
-- tab_temp_event_log: events as collected (HandleEvent.HandleLog from the collector and SendEvent, and
-- EventLog.New), keyed by the id the collector answers. The Maintenance handler moves them into
-- tab_event_log keeping the id, so RI (referrerId) and AlterEvent keep pointing at the same events.
-- Keys of an event: t, et -> eventtype (0 = page view), u -> url (splocation: url without its query),
-- RI -> referrerId, X, Y, AlterEvent -> alterEvent, username, session, browser, ip, P3; value (e.g. the CPU
-- average of a CPU event); entityId/entityType: the portal tree item the event is about (empty until linked).

CREATE TABLE tab_temp_event_log (
	id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	timestamp datetime NOT NULL DEFAULT getdate(),
	eventtype int NOT NULL,
	t bigint NULL,
	url nvarchar(2000) NULL,
	splocation nvarchar(2000) NULL,
	referrerId bigint NULL,
	alterEvent bigint NULL,
	X nvarchar(4000) NULL,
	Y nvarchar(4000) NULL,
	value nvarchar(4000) NULL,
	username nvarchar(256) NULL,
	session nvarchar(256) NULL,
	browser nvarchar(1000) NULL,
	ip nvarchar(50) NULL,
	P3 nvarchar(4000) NULL,
	entityId uniqueidentifier NULL,
	entityType smallint NULL
)
GO

CREATE TABLE tab_event_log (
	id bigint NOT NULL PRIMARY KEY,
	timestamp datetime NOT NULL,
	eventtype int NOT NULL,
	t bigint NULL,
	url nvarchar(2000) NULL,
	splocation nvarchar(2000) NULL,
	referrerId bigint NULL,
	alterEvent bigint NULL,
	X nvarchar(4000) NULL,
	Y nvarchar(4000) NULL,
	value nvarchar(4000) NULL,
	username nvarchar(256) NULL,
	session nvarchar(256) NULL,
	browser nvarchar(1000) NULL,
	ip nvarchar(50) NULL,
	P3 nvarchar(4000) NULL,
	entityId uniqueidentifier NULL,
	entityType smallint NULL
)
GO

-- Directory users and groups ----------------------------------------------------------------
-- The AD agent (ADAgent) bulk-copies every user of its users file into tab_users_load, columns by position: account
-- name (DOMAIN\sam), display name, alias, mail, memberOf (DOMAIN\group names separated by ';', the primary group first,
-- empty when it has none); stp_users_persist then merges it into tab_users, tab_groups and tab_users_groups.
-- CardioLog.API.DirectoryServices (Users, Groups) reads them for the console's lookups.

INSERT INTO tab_settings (section, [key], value) VALUES ('ADAgent', 'XmlTreeFileName', 'ADTree.xml')
INSERT INTO tab_settings (section, [key], value) VALUES ('ADAgent', 'LastRun', '')
GO

CREATE TABLE tab_users_load (
	userAccountName nvarchar(256) NULL,
	userName nvarchar(256) NULL,
	userAlias nvarchar(256) NULL,
	userMail nvarchar(256) NULL,
	memberOf nvarchar(4000) NULL
)
GO

CREATE TABLE tab_users (
	userId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	userAccountName nvarchar(256) NOT NULL UNIQUE,
	userName nvarchar(256) NULL,
	userAlias nvarchar(256) NULL,
	userMail nvarchar(256) NULL
)
GO

CREATE TABLE tab_groups (
	groupId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	groupName nvarchar(256) NOT NULL UNIQUE,
	groupMail nvarchar(256) NULL
)
GO

CREATE TABLE tab_users_groups (
	userId int NOT NULL,
	groupId int NOT NULL,
	CONSTRAINT pk_users_groups PRIMARY KEY (userId, groupId)
)
GO

-- Users are added or updated (none is removed: reports keep naming them); each loaded user's memberships are
-- replaced by those of its memberOf list, taken apart one group a round, and groups met for the first time are added.
CREATE PROCEDURE stp_users_persist
AS
BEGIN
	UPDATE tab_users SET userName = l.userName, userAlias = l.userAlias, userMail = l.userMail
		FROM tab_users, tab_users_load l WHERE tab_users.userAccountName = l.userAccountName
	INSERT INTO tab_users (userAccountName, userName, userAlias, userMail)
		SELECT userAccountName, userName, userAlias, userMail FROM tab_users_load
		WHERE userAccountName NOT IN (SELECT userAccountName FROM tab_users)
	CREATE TABLE [#split] (userId int NOT NULL, rest nvarchar(4000) NOT NULL, groupName nvarchar(256) NULL)
	INSERT INTO [#split] (userId, rest)
		SELECT u.userId, isnull(l.memberOf, '') + ';' FROM tab_users_load l, tab_users u WHERE u.userAccountName = l.userAccountName
	DELETE FROM tab_users_groups WHERE userId IN (SELECT userId FROM [#split])
	WHILE EXISTS (SELECT 1 FROM [#split])
	BEGIN
		UPDATE [#split] SET groupName = SUBSTRING(rest, 1, CHARINDEX(';', rest) - 1), rest = SUBSTRING(rest, CHARINDEX(';', rest) + 1, 4000)
		INSERT INTO tab_groups (groupName)
			SELECT DISTINCT groupName FROM [#split] WHERE groupName <> '' AND groupName NOT IN (SELECT groupName FROM tab_groups)
		INSERT INTO tab_users_groups (userId, groupId)
			SELECT DISTINCT s.userId, g.groupId FROM [#split] s, tab_groups g
			WHERE g.groupName = s.groupName
			AND NOT EXISTS (SELECT 1 FROM tab_users_groups ug WHERE ug.userId = s.userId AND ug.groupId = g.groupId)
		DELETE FROM [#split] WHERE rest = ''
	END
	DROP TABLE [#split]
END
GO

-- Portal tree ----
-- tab_sharepoint_tree: the portal tree the OMAgent handler loads (OMLoader) from the adaptors' XML; ids are kept
-- per url across loads; name is the name given in the console (Rename), title the portal's; items no longer in the
-- portal are marked isDeleted. tab_sharepoint_tree_load holds one load (dup = 1 for a url seen before in it).
-- tab_sharepoint_tree_inventory: the number of items of each entity type at each load.
-- tab_sharepoint_tree_versions(_load): document and item versions the adaptor copies (docVersions=true).
-- tab_sharepoint_templates: SharePoint site and list template names (005 Settings.asmx, the adaptor).
-- tab_management: the installed components (directory relative to the program's folder or absolute).

CREATE TABLE tab_sharepoint_tree (
	id uniqueidentifier NOT NULL PRIMARY KEY,
	parentId uniqueidentifier NULL,
	url nvarchar(2000) NOT NULL,
	title nvarchar(1000) NULL,
	name nvarchar(1000) NULL,
	entityType smallint NOT NULL,
	template nvarchar(200) NULL,
	owner nvarchar(256) NULL,
	version nvarchar(50) NULL,
	created datetime NULL,
	modified datetime NULL,
	isDeleted bit NOT NULL DEFAULT 0
)
GO

CREATE TABLE tab_sharepoint_tree_load (
	id uniqueidentifier NOT NULL,
	parentId uniqueidentifier NULL,
	url nvarchar(2000) NOT NULL,
	title nvarchar(1000) NULL,
	entityType smallint NOT NULL,
	template nvarchar(200) NULL,
	owner nvarchar(256) NULL,
	version nvarchar(50) NULL,
	created datetime NULL,
	modified datetime NULL,
	dup bit NOT NULL DEFAULT 0
)
GO

CREATE TABLE tab_sharepoint_tree_inventory (
	timestamp datetime NOT NULL DEFAULT getdate(),
	entityType smallint NOT NULL,
	items int NOT NULL
)
GO

CREATE PROCEDURE stp_sharepoint_tree_update
AS
	UPDATE t SET parentId = l.parentId, title = l.title, entityType = l.entityType, template = l.template,
		owner = l.owner, version = l.version, created = l.created, modified = l.modified, isDeleted = 0
	FROM tab_sharepoint_tree t INNER JOIN tab_sharepoint_tree_load l ON l.id = t.id WHERE l.dup = 0
	INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType, template, owner, version, created, modified)
	SELECT id, parentId, url, title, entityType, template, owner, version, created, modified FROM tab_sharepoint_tree_load
	WHERE dup = 0 AND id NOT IN (SELECT id FROM tab_sharepoint_tree)
	UPDATE tab_sharepoint_tree SET isDeleted = 1 WHERE id NOT IN (SELECT id FROM tab_sharepoint_tree_load)
GO

CREATE TABLE tab_sharepoint_tree_versions_load (
	spid nvarchar(40) NOT NULL,
	tp_version int NULL,
	tp_modified datetime NULL,
	tp_created datetime NULL,
	tp_author nvarchar(256) NULL,
	tp_editor nvarchar(256) NULL,
	size bigint NULL
)
GO

CREATE TABLE tab_sharepoint_tree_versions (
	spid nvarchar(40) NOT NULL,
	tp_version int NULL,
	tp_modified datetime NULL,
	tp_created datetime NULL,
	tp_author nvarchar(256) NULL,
	tp_editor nvarchar(256) NULL,
	size bigint NULL
)
GO

CREATE PROCEDURE stp_sharepoint_tree_versions_load_truncate
AS
	DELETE FROM tab_sharepoint_tree_versions_load
GO

CREATE PROCEDURE stp_sharepoint_tree_versions_get_lastmodified
AS
	SELECT isnull(max(tp_modified), '1900-01-01') FROM tab_sharepoint_tree_versions
GO

CREATE PROCEDURE stp_sharepoint_tree_versions_copy
AS
	INSERT INTO tab_sharepoint_tree_versions (spid, tp_version, tp_modified, tp_created, tp_author, tp_editor, size)
	SELECT spid, tp_version, tp_modified, tp_created, tp_author, tp_editor, size FROM tab_sharepoint_tree_versions_load
GO

CREATE TABLE tab_sharepoint_templates (
	template int NOT NULL,
	configuration int NOT NULL,
	language int NOT NULL,
	name nvarchar(256) NOT NULL,
	PRIMARY KEY (template, configuration, language)
)
GO

CREATE TABLE tab_management (
	id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	componentType int NOT NULL,
	name nvarchar(100) NOT NULL,
	description nvarchar(1000) NULL,
	url nvarchar(1000) NULL,
	serverName nvarchar(256) NULL,
	testDate datetime NULL,
	directory nvarchar(1000) NULL
)
GO

INSERT INTO tab_management (componentType, name, url, directory) VALUES (3, 'SP2007Tree', 'http://127.0.0.1:8080/SP2007Tree/default.aspx', '../../SP2007Tree/web')
GO
INSERT INTO tab_management (componentType, name, url, directory) VALUES (5, 'SP2007Tree', 'http://127.0.0.1:8080/SP2007Tree/default.aspx', '../../SP2007Tree/web')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('OMAgent', 'XmlTreeFileName', 'OMTree.xml')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('OMAgent', 'LastRun', '')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('OMAgent', 'LogDupUrls', 'true')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('OMAgent', 'ShrinkLogFile', 'false')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('OMAgent', 'SP2007TreeMinLength', '100')
GO
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'Service Account', '')
GO

-- Report controls: catalogue, rules, placed controls, special reports, user categories ---------
-- tab_controls holds the catalogue's folders (type 0) and controls (type 1; controlType report|graph|details|meter);
-- tab_controls_tree places each under its parent (0 = top; a control may be in several folders). A rule counts
-- events of one eventtype; its prefs hold timeFrame/timeInterval codes (PeriodType: 1 hourly, 2 daily, 3 weekly,
-- 4 monthly, 5 quarterly, 6 yearly, 7 time interval, 8 minute; negative: the previous full period).
-- tab_controls_instances are controls placed on pages, with their own prefs (the id a data call names).

CREATE TABLE tab_controls (
	controlId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	type int NOT NULL,
	title nvarchar(200) NOT NULL,
	description nvarchar(1000) NULL,
	controlType nvarchar(50) NULL,
	viewerType nvarchar(50) NULL,
	prefs nvarchar(4000) NULL,
	reportPrefs nvarchar(4000) NULL,
	custom int NOT NULL DEFAULT 0
)
GO

CREATE TABLE tab_controls_tree (
	controlId int NOT NULL,
	parentId int NOT NULL,
	[order] int NOT NULL DEFAULT 0,
	hide int NOT NULL DEFAULT 0,
	CONSTRAINT pk_controls_tree PRIMARY KEY (controlId, parentId)
)
GO

CREATE TABLE tab_rules (
	ruleId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ruleType int NOT NULL DEFAULT 0,
	eventType int NOT NULL,
	userLogMethod int NOT NULL DEFAULT 0,
	entityLogMethod int NOT NULL DEFAULT 0,
	entityInfo nvarchar(2000) NULL,
	prefs nvarchar(4000) NULL,
	title nvarchar(200) NOT NULL,
	custom int NOT NULL DEFAULT 0,
	deleted int NOT NULL DEFAULT 0
)
GO

CREATE TABLE tab_controls_rules (
	controlId int NOT NULL,
	ruleId int NOT NULL,
	[order] int NOT NULL DEFAULT 0,
	CONSTRAINT pk_controls_rules PRIMARY KEY (controlId, ruleId)
)
GO

CREATE TABLE tab_controls_instances (
	controlInstanceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	controlId int NOT NULL,
	prefs nvarchar(4000) NULL
)
GO

CREATE TABLE tab_special_reports (
	specialReportId int NOT NULL PRIMARY KEY,
	description nvarchar(200) NOT NULL
)
GO

CREATE TABLE tab_sql_sessions (
	browserSessionId nvarchar(100) NOT NULL,
	spid int NOT NULL
)
GO

CREATE TABLE tab_categories (
	categoryId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	categoryName nvarchar(200) NOT NULL,
	categoryDisplayName nvarchar(200) NOT NULL
)
GO

CREATE TABLE tab_category_values (
	valueId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	categoryId int NOT NULL,
	valueName nvarchar(400) NOT NULL
)
GO

CREATE TABLE tab_category_values_users (
	valueId int NOT NULL,
	userName nvarchar(256) NOT NULL,
	CONSTRAINT pk_category_values_users PRIMARY KEY (valueId, userName)
)
GO

-- Seed: a folder "Usage" (1) with a page-views chart (2), meter (3) and table (4) and a CPU chart (5); rules
-- "Page views" (1, today by hour) and "CPU usage" (2, today by hour); one placed instance of each control (1-4).
INSERT INTO tab_controls (type, title, description) VALUES (0, 'Usage', 'Portal usage')
INSERT INTO tab_controls (type, title, description, controlType, viewerType, prefs, reportPrefs) VALUES (1, 'Page Views', 'Page views by hour', 'graph', 'Chart', '<prefs><ctitle>Page views today</ctitle><type>Column</type></prefs>', '<prefs/>')
INSERT INTO tab_controls (type, title, description, controlType, viewerType, prefs, reportPrefs) VALUES (1, 'Page Views Meter', 'Page views today', 'meter', 'Meter', '<prefs><ctitle>Page views today</ctitle></prefs>', '<prefs/>')
INSERT INTO tab_controls (type, title, description, controlType, viewerType, prefs, reportPrefs) VALUES (1, 'Page Views Table', 'Page views by hour', 'report', 'Table', '<prefs><ctitle>Page views today</ctitle><column id="startTime" title="Hour" width="50%" type="date"/><column id="count" title="Page views" width="50%" type="number"/></prefs>', '<prefs/>')
INSERT INTO tab_controls (type, title, description, controlType, viewerType, prefs, reportPrefs) VALUES (1, 'CPU Usage', 'CPU usage samples by hour', 'graph', 'Chart', '<prefs><ctitle>CPU usage samples today</ctitle><type>Line</type></prefs>', '<prefs/>')
INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (1, 0, 0, 0)
INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (2, 1, 0, 0)
INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (3, 1, 1, 0)
INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (4, 1, 2, 0)
INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (5, 1, 3, 0)
INSERT INTO tab_rules (ruleType, eventType, userLogMethod, entityLogMethod, entityInfo, prefs, title) VALUES (0, 0, 0, 0, '', '<prefs><timeFrame>2</timeFrame><timeInterval>1</timeInterval></prefs>', 'Page views')
INSERT INTO tab_rules (ruleType, eventType, userLogMethod, entityLogMethod, entityInfo, prefs, title) VALUES (0, 100, 0, 0, '', '<prefs><timeFrame>2</timeFrame><timeInterval>1</timeInterval></prefs>', 'CPU usage')
INSERT INTO tab_controls_rules (controlId, ruleId, [order]) VALUES (2, 1, 0)
INSERT INTO tab_controls_rules (controlId, ruleId, [order]) VALUES (3, 1, 0)
INSERT INTO tab_controls_rules (controlId, ruleId, [order]) VALUES (4, 1, 0)
INSERT INTO tab_controls_rules (controlId, ruleId, [order]) VALUES (5, 2, 0)
INSERT INTO tab_controls_instances (controlId) VALUES (2)
INSERT INTO tab_controls_instances (controlId) VALUES (3)
INSERT INTO tab_controls_instances (controlId) VALUES (4)
INSERT INTO tab_controls_instances (controlId) VALUES (5)
INSERT INTO tab_special_reports (specialReportId, description) VALUES (1, 'Top pages')
INSERT INTO tab_special_reports (specialReportId, description) VALUES (2, 'Top users')
INSERT INTO tab_categories (categoryName, categoryDisplayName) VALUES ('department', 'Department')
INSERT INTO tab_category_values (categoryId, valueName) VALUES (1, 'Sales')
INSERT INTO tab_category_values (categoryId, valueName) VALUES (1, 'Research and Development')
GO

-- Scheduled reports (read by CLReport.DueReportItems; the reports' part owns them) ----
CREATE TABLE tab_reports_schedule (
	reportId uniqueidentifier NOT NULL PRIMARY KEY,
	treeName nvarchar(256) NOT NULL,
	nextRun datetime NOT NULL
)
GO

-- Diagnostics -----------------------------------------------------------------------------
-- tab_monitored_sources: the sites whose processed events the status feed counts against their threshold.
-- Settings of the diagnostics pages and service: alerts on (1) or off, the default threshold of all events and the
-- period in hours the events are counted over. The diagnostics service mails through the CardioLogScheduler
-- handler's SMTP parameters (the SMTP stand-in).

CREATE TABLE tab_monitored_sources (
	url nvarchar(900) NOT NULL PRIMARY KEY,
	title nvarchar(400) NULL,
	threshold int NOT NULL
)
GO

INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'AlertServices', '1')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'AlertEvents', '1')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'DefaultEventsThreshold', '1000')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'DefaultEventsPeriod', '24')
-- the feed and the dashboard read every scheduled handler's LastRun: CPUAgent's is never written
INSERT INTO tab_settings (section, [key], value) VALUES ('CPUAgent', 'LastRun', '')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'SMTPMailServer', '127.0.0.1:2525')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'SMTPRecipients', 'administrator@mail.example')
GO

-- Events: archive, quarantine, black list, monitored sources, statistics, Maintenance -------------
-- Archived events (EventLog.ArchiveEvents: processed events older than Maintenance/ArchiveAfterMonths) and
-- quarantined events (EventLog.QuarentineEvents: collected usage events while the page-view quota is exceeded).
CREATE TABLE tab_archive_event_log (
	id bigint NOT NULL PRIMARY KEY,
	timestamp datetime NOT NULL,
	eventtype int NOT NULL,
	t bigint NULL,
	url nvarchar(2000) NULL,
	splocation nvarchar(2000) NULL,
	referrerId bigint NULL,
	alterEvent bigint NULL,
	X nvarchar(4000) NULL,
	Y nvarchar(4000) NULL,
	value nvarchar(4000) NULL,
	username nvarchar(256) NULL,
	session nvarchar(256) NULL,
	browser nvarchar(1000) NULL,
	ip nvarchar(50) NULL,
	P3 nvarchar(4000) NULL,
	entityId uniqueidentifier NULL,
	entityType smallint NULL
)
GO

CREATE TABLE tab_quarantine_event_log (
	id bigint NOT NULL PRIMARY KEY,
	timestamp datetime NOT NULL,
	eventtype int NOT NULL,
	t bigint NULL,
	url nvarchar(2000) NULL,
	splocation nvarchar(2000) NULL,
	referrerId bigint NULL,
	alterEvent bigint NULL,
	X nvarchar(4000) NULL,
	Y nvarchar(4000) NULL,
	value nvarchar(4000) NULL,
	username nvarchar(256) NULL,
	session nvarchar(256) NULL,
	browser nvarchar(1000) NULL,
	ip nvarchar(50) NULL,
	P3 nvarchar(4000) NULL,
	entityId uniqueidentifier NULL,
	entityType smallint NULL
)
GO

-- Black list (BlackList.GetBlackListFilter): the events of these users or client addresses are not processed.
CREATE TABLE tab_black_list (
	blackListId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	username nvarchar(256) NULL,
	ip nvarchar(50) NULL
)
GO

-- SQL statistics (SQLStats.CollectSQLStatistics): the rows of the event tables at each maintenance run.
CREATE TABLE tab_sql_stats (
	statDate datetime NOT NULL,
	tableName nvarchar(128) NOT NULL,
	rowsCount bigint NOT NULL
)
GO

-- The Maintenance handler runs daily at 00:30 (schedule type 2 = Day, 1800000 ms after midnight), verbose so that
-- its log tells why it stopped; it archives events after 13 months; LastRun is the time of its last full run. Its alert mails go through the report
-- scheduler's (CardioLogScheduler) SMTP parameters (server and recipients: see Diagnostics), here the SMTP stand-in.
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (1, 'verbose', '1')
INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (1, 2, 1800000)
INSERT INTO tab_settings (section, [key], value) VALUES ('Maintenance', 'ArchiveAfterMonths', '13')
INSERT INTO tab_settings (section, [key], value) VALUES ('Maintenance', 'LastRun', '')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'SMTPUser', '')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'SMTPPassword', '')
GO

-- Licence, registration and product updates ----------------------------------------------
-- License/RegistrationCode holds the activation code (Registration), empty until one is activated.
-- The vendor's web site (activation, updates) is not rebuilt: its addresses point at this machine, where nothing
-- answers (port 9). CardioLog/CheckUpdates is 1 while the console is to look for updates.

INSERT INTO tab_settings (section, [key], value) VALUES ('License', 'ProductName', 'CardioLog Lite')
INSERT INTO tab_settings (section, [key], value) VALUES ('License', 'RegistrationCode', '')
INSERT INTO tab_settings (section, [key], value) VALUES ('License', 'ValidateRegCodeUrl', 'http://127.0.0.1:9/activation/validate.asp?p=CardioLogLite')
INSERT INTO tab_settings (section, [key], value) VALUES ('License', 'ManualActivationUrl', 'http://127.0.0.1:9/activation/manual.asp')
INSERT INTO tab_settings (section, [key], value) VALUES ('License', 'ClientInternetConnectionUrl', 'http://127.0.0.1:9/activation/connected.gif')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'Version', '2.0.0.0')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'CheckUpdates', '1')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'ProductUpdatePath', 'http://127.0.0.1:9/updates/checkupdates.asp')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLog', 'ProductEditionsPath', 'http://127.0.0.1:9/updates/CardioLogEditions.xml')

-- Reports ----
-- tab_vt_items: the virtual trees' items (treeName CARDIOLOG_REPORTS, CONTEXT_BASED or a user's name); a tree's root
-- has no parent and is made when the tree is first read. tab_vt_permissions: who may view, insert, update, delete an
-- item of a tree (userName '' = everyone). tab_pages: the page of a tree item or report (owner = its tree) or a template
-- (owner DEFAULT, entityType = the kind of item it is for), its columns and prefs (<title>, <timeframe>);
-- tab_pages_controls: the control instances laid out on a page. tab_reports: a report's schedule type (0 none, 1 daily,
-- 2 weekly, 3 monthly) and mail recipients (';'-separated); due reports are in tab_reports_schedule; tab_reports_history
-- the snapshots GenerateReports stores. tab_context_based_reports: the reports made from templates or reports for a
-- source, user or date range (Report Center, context-based reports).
CREATE TABLE tab_vt_items (
	id uniqueidentifier NOT NULL,
	treeName nvarchar(256) NOT NULL,
	parentId uniqueidentifier NULL,
	entityType smallint NOT NULL,
	name nvarchar(400) NOT NULL,
	url nvarchar(2000) NULL,
	description nvarchar(2000) NULL,
	isTrial int NOT NULL DEFAULT 0,
	CONSTRAINT pk_vt_items PRIMARY KEY (treeName, id)
)
GO

CREATE TABLE tab_vt_permissions (
	treeName nvarchar(256) NOT NULL,
	userName nvarchar(256) NOT NULL,
	entityId uniqueidentifier NOT NULL,
	allowView int NOT NULL,
	allowInsert int NOT NULL,
	allowUpdate int NOT NULL,
	allowDelete int NOT NULL,
	allowPublish int NOT NULL,
	allowAdmin int NOT NULL
)
GO

CREATE TABLE tab_pages (
	entityId uniqueidentifier NOT NULL,
	owner nvarchar(256) NOT NULL,
	entityType smallint NOT NULL,
	numberOfColumns int NOT NULL DEFAULT 2,
	prefs nvarchar(4000) NULL,
	published int NOT NULL DEFAULT 0,
	CONSTRAINT pk_pages PRIMARY KEY (entityId, owner)
)
GO

CREATE TABLE tab_pages_controls (
	entityId uniqueidentifier NOT NULL,
	owner nvarchar(256) NOT NULL,
	controlInstanceId int NOT NULL,
	[column] int NOT NULL DEFAULT 0,
	[order] int NOT NULL DEFAULT 0,
	status int NOT NULL DEFAULT 1
)
GO

CREATE TABLE tab_reports (
	reportId uniqueidentifier NOT NULL PRIMARY KEY,
	treeName nvarchar(256) NOT NULL,
	scheduleType int NOT NULL DEFAULT 0,
	recipients nvarchar(4000) NULL
)
GO

CREATE TABLE tab_reports_history (
	historyId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	reportId uniqueidentifier NOT NULL,
	treeName nvarchar(256) NOT NULL,
	executionDate datetime NOT NULL,
	data ntext NULL,
	autoGenerated int NOT NULL DEFAULT 0
)
GO

CREATE TABLE tab_context_based_reports (
	reportId uniqueidentifier NOT NULL PRIMARY KEY,
	templateId uniqueidentifier NOT NULL,
	entityId uniqueidentifier NOT NULL,
	userName nvarchar(256) NULL,
	description nvarchar(2000) NULL,
	prefs nvarchar(4000) NULL
)
GO

-- Seed: the template "Site Usage" for sites (a page-views chart and two tables of the page views by hour, one showing
-- the hour and the views, the other only the views); the report scheduler's report generator and request timeout (4 h),
-- its temp images folder (relative to the scheduling service's folder, its working directory) and its LastRun.
INSERT INTO tab_controls_instances (controlId, prefs) VALUES (2, '<prefs><ctitle>Page views</ctitle><type>Column</type><entityId></entityId><adgroup></adgroup></prefs>')
INSERT INTO tab_controls_instances (controlId, prefs) VALUES (4, '<prefs><ctitle>Page views by hour</ctitle><columns><column id="startTime" title="Hour" width="50%" type="date"/><column id="count" title="Page views" width="50%" type="number"/></columns></prefs>')
INSERT INTO tab_controls_instances (controlId, prefs) VALUES (4, '<prefs><ctitle>Page views only</ctitle><columns><column id="startTime" title="Hour" width="0" type="hidden"/><column id="count" title="Views" width="100%" type="number"/></columns></prefs>')
INSERT INTO tab_pages (entityId, owner, entityType, numberOfColumns, prefs) VALUES ('5a1e0000-0000-0000-0000-000000000001', 'DEFAULT', 1, 1, '<prefs><title>Site Usage</title><timeframe>2</timeframe></prefs>')
INSERT INTO tab_pages_controls (entityId, owner, controlInstanceId, [column], [order]) SELECT '5a1e0000-0000-0000-0000-000000000001', 'DEFAULT', max(controlInstanceId) - 2, 0, 0 FROM tab_controls_instances
INSERT INTO tab_pages_controls (entityId, owner, controlInstanceId, [column], [order]) SELECT '5a1e0000-0000-0000-0000-000000000001', 'DEFAULT', max(controlInstanceId) - 1, 0, 1 FROM tab_controls_instances
INSERT INTO tab_pages_controls (entityId, owner, controlInstanceId, [column], [order]) SELECT '5a1e0000-0000-0000-0000-000000000001', 'DEFAULT', max(controlInstanceId), 0, 2 FROM tab_controls_instances
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'reportWebService', 'http://127.0.0.1:8080/CardioLogLite/data/GenerateReports.aspx')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'webRequestTimeout', '14400000')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (4, 'tempImagesDir', '../../CardioLog/web/TempImages/')
INSERT INTO tab_settings (section, [key], value) VALUES ('CardioLogScheduler', 'LastRun', '')
GO

-- tab_controls_cache: control data kept between requests (cleared by Util.DeleteControlsCache).
CREATE TABLE tab_controls_cache (
	controlInstanceId int NOT NULL,
	created datetime NOT NULL,
	data ntext NULL
)
GO

-- URL mappings ----
-- tab_url_groups: the console's local URL mappings (UrlGroup), in their order; allowContinue and default are 0 or 1.
CREATE TABLE tab_url_groups (
	pattern nvarchar(450) NOT NULL PRIMARY KEY,
	action nvarchar(2000) NOT NULL,
	allowContinue int NOT NULL DEFAULT 0,
	[order] int NOT NULL DEFAULT 0,
	[default] int NOT NULL DEFAULT 0
)
GO

-- the console's AD agent dialog takes the AD export (ADTree) for its web component
INSERT INTO tab_management (componentType, name, url, directory) VALUES (0, 'ADTree', 'http://127.0.0.1:8080/ADTree', '../../ADTree/web')
GO

-- Import handlers: user categories (CategoryAgent) and offsite events (OffsiteAgent) ----
-- CategoryManagerXml.Persist bulk-copies each user's category values of the handler's categories file into
-- tab_category_values_load; stp_category_values_persist adds the categories and values met for the first time and
-- replaces the loaded users' values. The sources are the 005 web service Categories.asmx (GetEmployees) and the
-- category source stand-in (stubs/CategorySource, an "AD Categories" application on port 8092); the offsite source is
-- the offsite collector stand-in (stubs/Offsite). Both handlers run at the service's start and then every day
-- (CategoryAgent) or every 10 minutes (OffsiteAgent), verbose, so their logs tell why they stopped.

CREATE TABLE tab_category_values_load (
	userName nvarchar(256) NOT NULL,
	categoryName nvarchar(200) NOT NULL,
	valueName nvarchar(400) NOT NULL
)
GO

CREATE PROCEDURE stp_category_values_persist
AS
BEGIN
	INSERT INTO tab_categories (categoryName, categoryDisplayName)
		SELECT DISTINCT categoryName, categoryName FROM tab_category_values_load
		WHERE categoryName NOT IN (SELECT categoryName FROM tab_categories)
	INSERT INTO tab_category_values (categoryId, valueName)
		SELECT DISTINCT c.categoryId, l.valueName FROM tab_category_values_load l, tab_categories c
		WHERE c.categoryName = l.categoryName
		AND NOT EXISTS (SELECT 1 FROM tab_category_values v WHERE v.categoryId = c.categoryId AND v.valueName = l.valueName)
	DELETE FROM tab_category_values_users WHERE userName IN (SELECT userName FROM tab_category_values_load)
	INSERT INTO tab_category_values_users (valueId, userName)
		SELECT DISTINCT v.valueId, l.userName FROM tab_category_values_load l, tab_categories c, tab_category_values v
		WHERE c.categoryName = l.categoryName AND v.categoryId = c.categoryId AND v.valueName = l.valueName
END
GO

INSERT INTO tab_settings (section, [key], value) VALUES ('CategoryAgent', 'XmlTreeFileName', 'Categories.xml')
INSERT INTO tab_settings (section, [key], value) VALUES ('CategoryAgent', 'LastRun', '')
INSERT INTO tab_settings (section, [key], value) VALUES ('OffsiteAgent', 'LastRun', '')
INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (5, 0, 86400000)
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (5, 'verbose', '1')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (5, 'webServiceUrl', 'http://127.0.0.1:8080/CardioLogAPI/Categories.asmx*http://127.0.0.1:8092/categories.aspx')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (5, 'webMethodName', 'GetEmployees*')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (5, 'webRequestTimeout', '14400000')
INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (3, 0, 600000)
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (3, 'verbose', '1')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (3, 'statusVerbose', '0')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (3, 'offsiteUrl', 'http://127.0.0.1:8091/offsite.aspx')
INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (3, 'bulkSize', '100')
GO

-- Configuration wizard ----
-- The components the wizard and the set-up pages configure (tab_management, componentType as
-- SystemSettings.Management.ComponentType): the tracking agent (004, whose AgentEmbed.aspx names its own and the event
-- collector's URLs), the event collector (006) and the API web services (005, DalteRel, which tests the adaptor).
-- OMAgent's schedule: daily at 01:00 (type 2 = Day, 3600000 ms after midnight); wizard step 4 runs it once.

INSERT INTO tab_management (componentType, name, description, url, serverName, directory) VALUES (1, 'ValvaRo', 'SharePoint 2007 tracking agent', 'http://127.0.0.1:8080/ValvaRo', '127.0.0.1', '../../SPSAgent/web')
INSERT INTO tab_management (componentType, name, description, url, serverName, directory) VALUES (2, 'EventCollector', 'Event collector', 'http://127.0.0.1:8080/EventCollector', '127.0.0.1', '../../ValvaRo/web')
INSERT INTO tab_management (componentType, name, description, url, serverName, directory) VALUES (4, 'DalteRel', 'API web services', 'http://127.0.0.1:8080/CardioLogAPI', '127.0.0.1', '../../DalteRel/web')
INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (6, 2, 3600000)
GO
