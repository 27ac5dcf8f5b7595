-- SharePoint stand-in: content database WSS_Content_2 (tables in WSS_Content.schema.sql), the site collection
-- "/sites/hr" of http://portal.example.com: one web, "Human Resources", whose page policies.aspx has one version.

INSERT INTO UserInfo (tp_SiteID, tp_ID, tp_Login) VALUES ('b0000000-0000-0000-0000-000000000002', 1, 'PORTAL\admin')
GO
INSERT INTO Webs (Id, SiteId, ParentWebId, FullUrl, Title, WebTemplate, ProvisionConfig, Language, Author, TimeCreated) VALUES ('c0000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000002', '', 'sites/hr', 'Human Resources', 1, 0, 1033, 1, '2009-04-01 09:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000010', 'b0000000-0000-0000-0000-000000000002', 'c0000000-0000-0000-0000-000000000003', NULL, NULL, 'sites', 'hr', '', 1, 0, 0, 1, 1, 0x, NULL, '2009-04-01 09:00:00', '2009-04-01 09:00:00')
GO
INSERT INTO AllDocs (Id, SiteId, WebId, ListId, ParentId, DirName, LeafName, WelcomePageUrl, Type, Size, MetaInfoSize, Version, IsCurrentVersion, DeleteTransactionId, DoclibRowId, TimeCreated, TimeLastModified) VALUES ('d0000000-0000-0000-0000-000000000011', 'b0000000-0000-0000-0000-000000000002', 'c0000000-0000-0000-0000-000000000003', NULL, NULL, 'sites/hr', 'policies.aspx', NULL, 0, 900, 0, 1, 1, 0x, NULL, '2009-04-02 09:00:00', '2009-04-03 09:00:00')
GO
