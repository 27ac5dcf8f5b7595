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
