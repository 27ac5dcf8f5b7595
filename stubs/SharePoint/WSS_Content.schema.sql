-- SharePoint stand-in: the tables and columns of a content database that the SP2007Tree adaptor reads
-- (UserInfo, Webs, AllDocs, AllLists, AllUserData). Binary columns hold content type ids and delete transactions.

CREATE TABLE UserInfo (
	tp_SiteID nvarchar(40) NOT NULL,
	tp_ID int NOT NULL,
	tp_Login nvarchar(256) NOT NULL
)
GO

CREATE TABLE Webs (
	Id nvarchar(40) NOT NULL PRIMARY KEY,
	SiteId nvarchar(40) NOT NULL,
	ParentWebId nvarchar(40) NOT NULL,
	FullUrl nvarchar(256) NOT NULL,
	Title nvarchar(256) NULL,
	WebTemplate int NOT NULL,
	ProvisionConfig smallint NOT NULL,
	Language int NOT NULL,
	Author int NOT NULL,
	TimeCreated datetime NOT NULL
)
GO

CREATE TABLE AllDocs (
	Id nvarchar(40) NOT NULL PRIMARY KEY,
	SiteId nvarchar(40) NOT NULL,
	WebId nvarchar(40) NOT NULL,
	ListId nvarchar(40) NULL,
	ParentId nvarchar(40) NULL,
	DirName nvarchar(256) NOT NULL,
	LeafName nvarchar(128) NOT NULL,
	WelcomePageUrl nvarchar(260) NULL,
	Type int NOT NULL,
	Size int NULL,
	MetaInfoSize int NULL,
	Version int NULL,
	IsCurrentVersion bit NOT NULL,
	DeleteTransactionId varbinary(16) NOT NULL,
	DoclibRowId int NULL,
	TimeCreated datetime NULL,
	TimeLastModified datetime NULL
)
GO

CREATE TABLE AllLists (
	tp_ID nvarchar(40) NOT NULL PRIMARY KEY,
	tp_WebId nvarchar(40) NOT NULL,
	tp_Title nvarchar(255) NOT NULL,
	tp_ServerTemplate int NOT NULL,
	tp_BaseType int NOT NULL,
	tp_RootFolder nvarchar(40) NOT NULL,
	tp_Author int NOT NULL,
	tp_Version int NOT NULL,
	tp_Created datetime NOT NULL,
	tp_Modified datetime NOT NULL,
	tp_DeleteTransactionId varbinary(16) NOT NULL
)
GO

CREATE TABLE AllUserData (
	tp_SiteId nvarchar(40) NOT NULL,
	tp_ListId nvarchar(40) NOT NULL,
	tp_ID int NOT NULL,
	tp_DirName nvarchar(256) NOT NULL,
	tp_LeafName nvarchar(128) NOT NULL,
	tp_ContentType nvarchar(255) NULL,
	tp_ContentTypeId varbinary(512) NOT NULL,
	tp_Version int NOT NULL,
	tp_IsCurrent bit NOT NULL,
	tp_DeleteTransactionID varbinary(16) NOT NULL,
	tp_Author int NULL,
	tp_Editor int NULL,
	tp_Size int NULL,
	tp_Created datetime NOT NULL,
	tp_Modified datetime NOT NULL,
	nvarchar1 nvarchar(255) NULL,
	nvarchar4 nvarchar(255) NULL
)
GO
