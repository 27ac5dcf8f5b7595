-- SharePoint stand-in: content database WSS_Content (tables in WSS_Content.schema.sql), the site collection "/" of
-- http://portal.example.com: the root web "Portal Home" and its sub-web "Team Site" (team), which holds the list
-- "Announcements" (one item in two versions), the library "Shared Documents" (one document) and the page about.aspx.

INSERT INTO UserInfo (tp_SiteID, tp_ID, tp_Login) VALUES ('b0000000-0000-0000-0000-000000000001', 1, 'PORTAL\admin')
GO
INSERT INTO UserInfo (tp_SiteID, tp_ID, tp_Login) VALUES ('b0000000-0000-0000-0000-000000000001', 2, 'PORTAL\jane')
GO
INSERT INTO Webs (Id, SiteId, ParentWebId, FullUrl, Title, WebTemplate, ProvisionConfig, Language, Author, TimeCreated) VALUES ('c0000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', '', '', 'Portal Home', 1, 0, 1033, 1, '2009-01-05 09:00:00')
GO
INSERT INTO Webs (Id, SiteId, ParentWebId, FullUrl, Title, WebTemplate, ProvisionConfig, Language, Author, TimeCreated) VALUES ('c0000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000001', 'team', 'Team Site', 1, 0, 1033, 2, '2009-01-06 09:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000001', NULL, NULL, '', '', 'default.aspx', 1, 0, 0, 1, 1, 0x, NULL, '2009-01-05 09:00:00', '2009-01-05 09:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', NULL, 'd0000000-0000-0000-0000-000000000001', '', 'team', '', 1, 0, 0, 1, 1, 0x, NULL, '2009-01-06 09:00:00', '2009-01-06 09:00:00')
GO
INSERT INTO AllLists (tp_ID, tp_WebId, tp_Title, tp_ServerTemplate, tp_BaseType, tp_RootFolder, tp_Author, tp_Version, tp_Created, tp_Modified, tp_DeleteTransactionId) VALUES ('e0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'Announcements', 104, 0, 'd0000000-0000-0000-0000-000000000003', 2, 1, '2009-01-06 10:00:00', '2009-02-01 10:00:00', 0x)
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000001', 'd0000000-0000-0000-0000-000000000002', 'team/Lists', 'Announcements', NULL, 1, 0, 0, 1, 1, 0x, NULL, '2009-01-06 10:00:00', '2009-01-06 10:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000004', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000001', 'd0000000-0000-0000-0000-000000000003', 'team/Lists/Announcements', 'AllItems.aspx', NULL, 0, 2000, 100, 1, 1, 0x, NULL, '2009-01-06 10:00:00', '2009-01-06 10:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000005', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000001', 'd0000000-0000-0000-0000-000000000003', 'team/Lists/Announcements', '1_.000', NULL, 0, 0, 50, 2, 1, 0x, NULL, '2009-02-01 10:00:00', '2009-02-02 10:00:00')
GO
INSERT INTO AllUserData (tp_SiteId, tp_ListId, tp_ID, tp_DirName, tp_LeafName, tp_ContentType, tp_ContentTypeId, tp_Version, tp_IsCurrent, tp_DeleteTransactionID, tp_Author, tp_Editor, tp_Size, tp_Created, tp_Modified, nvarchar1, nvarchar4) VALUES ('b0000000-0000-0000-0000-000000000001', 'e0000000-0000-0000-0000-000000000001', 1, 'team/Lists/Announcements', '1_.000', 'Item', 0x0104, 1, 0, 0x, 2, 2, 300, '2009-02-01 10:00:00', '2009-02-01 10:00:00', 'Welcome to the team', NULL)
GO
INSERT INTO AllUserData (tp_SiteId, tp_ListId, tp_ID, tp_DirName, tp_LeafName, tp_ContentType, tp_ContentTypeId, tp_Version, tp_IsCurrent, tp_DeleteTransactionID, tp_Author, tp_Editor, tp_Size, tp_Created, tp_Modified, nvarchar1, nvarchar4) VALUES ('b0000000-0000-0000-0000-000000000001', 'e0000000-0000-0000-0000-000000000001', 1, 'team/Lists/Announcements', '1_.000', 'Item', 0x0104, 2, 1, 0x, 2, 1, 320, '2009-02-01 10:00:00', '2009-02-02 10:00:00', 'Welcome to the team', NULL)
GO
INSERT INTO AllLists (tp_ID, tp_WebId, tp_Title, tp_ServerTemplate, tp_BaseType, tp_RootFolder, tp_Author, tp_Version, tp_Created, tp_Modified, tp_DeleteTransactionId) VALUES ('e0000000-0000-0000-0000-000000000002', 'c0000000-0000-0000-0000-000000000002', 'Shared Documents', 101, 1, 'd0000000-0000-0000-0000-000000000006', 2, 1, '2009-01-06 10:00:00', '2009-03-01 10:00:00', 0x)
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000006', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000002', 'd0000000-0000-0000-0000-000000000002', 'team', 'Shared Documents', NULL, 1, 0, 0, 1, 1, 0x, NULL, '2009-01-06 10:00:00', '2009-01-06 10:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000007', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000002', 'd0000000-0000-0000-0000-000000000006', 'team/Shared Documents/Forms', 'AllItems.aspx', NULL, 0, 2000, 100, 1, 1, 0x, NULL, '2009-01-06 10:00:00', '2009-01-06 10:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000008', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000002', 'd0000000-0000-0000-0000-000000000006', 'team/Shared Documents', 'Plan.docx', NULL, 0, 24000, 200, 1, 1, 0x, NULL, '2009-03-01 10:00:00', '2009-03-01 10:00:00')
GO
INSERT INTO AllUserData (tp_SiteId, tp_ListId, tp_ID, tp_DirName, tp_LeafName, tp_ContentType, tp_ContentTypeId, tp_Version, tp_IsCurrent, tp_DeleteTransactionID, tp_Author, tp_Editor, tp_Size, tp_Created, tp_Modified, nvarchar1, nvarchar4) VALUES ('b0000000-0000-0000-0000-000000000001', 'e0000000-0000-0000-0000-000000000002', 1, 'team/Shared Documents', 'Plan.docx', 'Document', 0x0101, 1, 1, 0x, 2, 2, 0, '2009-03-01 10:00:00', '2009-03-01 10:00:00', NULL, NULL)
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000009', 'b0000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002', NULL, NULL, 'team', 'about.aspx', NULL, 0, 1500, 0, 1, 1, 0x, NULL, '2009-01-07 09:00:00', '2009-01-08 09:00:00')
GO
