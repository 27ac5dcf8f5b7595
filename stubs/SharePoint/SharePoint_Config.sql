-- SharePoint stand-in: the farm's configuration database (SharePoint_Config), with only the tables and columns the
-- SP2007Tree adaptor (SP2007Tree/src/_default.aspx.cs) reads, holding a made-up farm: one web application
-- (http://portal.example.com) with two site collections, "/" in WSS_Content and "/sites/hr" in WSS_Content_2.
-- Objects: server > instance > content databases; the web application whose Properties name its alternate-url
-- collection, which lists the response urls. Ids are text, as the adaptor compares them as text.

CREATE TABLE Objects (
	Id nvarchar(40) NOT NULL PRIMARY KEY,
	ParentId nvarchar(40) NULL,
	Name nvarchar(256) NULL,
	Properties nvarchar(4000) NULL
)
GO

CREATE TABLE SiteMap (
	Id nvarchar(40) NOT NULL PRIMARY KEY,
	ApplicationId nvarchar(40) NOT NULL,
	DatabaseId nvarchar(40) NOT NULL,
	Path nvarchar(256) NOT NULL,
	HostHeaderIsSiteName bit NOT NULL
)
GO

INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000001', NULL, '127.0.0.1,1433', NULL)
GO
INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000002', 'a0000000-0000-0000-0000-000000000001', '', NULL)
GO
INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000003', 'a0000000-0000-0000-0000-000000000002', 'WSS_Content', NULL)
GO
INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000006', 'a0000000-0000-0000-0000-000000000002', 'WSS_Content_2', NULL)
GO
INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000004', NULL, 'SharePoint - 80', '<object><fld name="m_AlternateUrlCollection">a0000000-0000-0000-0000-000000000005</fld></object>')
GO
INSERT INTO Objects (Id, ParentId, Name, Properties) VALUES ('a0000000-0000-0000-0000-000000000005', NULL, 'SharePoint - 80', '<object><fld name="m_ResponseUrls"><fld><object><sFld type="Uri" name="m_RequestUri">http://portal.example.com</sFld></object></fld></fld></object>')
GO
INSERT INTO SiteMap (Id, ApplicationId, DatabaseId, Path, HostHeaderIsSiteName) VALUES ('b0000000-0000-0000-0000-000000000001', 'a0000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000003', '/', 0)
GO
INSERT INTO SiteMap (Id, ApplicationId, DatabaseId, Path, HostHeaderIsSiteName) VALUES ('b0000000-0000-0000-0000-000000000002', 'a0000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000006', '/sites/hr', 0)
GO
