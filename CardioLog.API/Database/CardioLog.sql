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
GO
