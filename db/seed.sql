-- Seed data the site needs to start (T-SQL, run after db/schema.sql).
-- Plain INSERTs with literal values; every id is a fixed, lower-case GUID so tests can use it.
-- The fixed ids and logins are listed in db/README.md.

-- ===== The company served for host "localhost" =====
-- The root company points at itself: when a company is created without a parent the code
-- sets parentId = id (UserManagement.BizRules.defineNewCompanyProfileFromSignUp), and
-- getCompany / getCompanyByShortName / getCompanyFromDomainName turn parentId = id back into null.
-- anonymousId names the user that loginAnonymousUser signs in on every new session.
-- themeName is '' rather than NULL because ThemeBizRule calls ToString() on it.
INSERT INTO [Companies] ([id], [parentId], [name], [shortName], [anonymousId], [enable], [themeName], [dbConnectionInfo], [autoCreateUser], [autoCreateCompany], [canCreateChildCompanies], [maxUser], [maxChildCompany], [hasApproval], [approvalState])
VALUES ('c0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', N'Localhost Site', N'main', 'a0000000-0000-4000-8000-000000000002', 1, N'', NULL, 0, 0, 1, 0, 0, 0, 0);

-- Company settings ("settings.*" on the Company object).
-- domainNames is a comma list without spaces: getCompanyFromDomainName looks a host up as
-- ",host," (",host:port," when the port is not 80), and the site-binding code splits it on ','.
-- sitePath is '' so Global.asax does not prefix request paths with a site folder.
-- canUserSelectTheme, rememberMeTimoutInDays, hasPaymentTerms, numPaymentTerms and
-- eComMaxNumProducts are cast to bool/int by the rules, so they get real values here.
INSERT INTO [CompanyBasicSettings] ([companyId], [domainNames], [sitePath], [defaultMediaCatalogName], [defaultMediaCache], [defaultCompanyEmail], [canUserSelectTheme], [blogEnabled], [rememberMeTimoutInDays], [defaultCreateNewUser], [defaultUserRegistrationUserGroup], [defaultUserRegistrationContactType], [defaultUserMembershipProductPartId], [hasPaymentTerms], [numPaymentTerms], [requireAuthenticatedUserToCheckout], [checkoutOnAddToCart], [eComMaxNumProducts], [soProcessingCompleteArticleId], [translationId], [defaultTimeZone], [showBuiltInTranslation], [googleMapKey], [googleAnalyticsCode], [salesForceUserId], [salesForcePassword])
VALUES ('c0000000-0000-4000-8000-000000000001', N'localhost', N'', N'media', N'media', N'admin@localhost', 0, 0, 30, N'', NULL, NULL, NULL, 0, 0, 0, 0, 0, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL);

INSERT INTO [CompanyMediaLibraries] ([id], [companyId], [libraryName])
VALUES (N'media', 'c0000000-0000-4000-8000-000000000001', N'Media');

-- The company as the root node of tree "company" (newCompanySignUp puts every new company
-- into that tree): its own self row in ObjectTreeNodes plus its ObjectTreeCounts row.
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId])
VALUES ('c0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001');

INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [lastViewed], [lastChildUpdated], [lastChildUpdatedByUserId], [dateUpdated], [dateCreated], [authorId])
VALUES ('c0000000-0000-4000-8000-000000000001', N'company', N'main', N'Localhost Site', 'c0000000-0000-4000-8000-000000000001', 0, 0, 0, 0, 0, 0, NULL, NULL, NULL, '2024-01-01T00:00:00', '2024-01-01T00:00:00', 'a0000000-0000-4000-8000-000000000001');

-- ===== Users =====
-- Passwords are stored in plain text. No code in the repo hashes or encrypts a user password:
-- loginUser -> loginUserAdvanced puts the typed password unchanged on the User object and
-- hands it to DA.UserLogin.ValidateUser together with userName and companyId, so the stored
-- value must equal the typed one (createCompany, updateUserPassword and the reset-password
-- rules also store the plain string; DataSync even reuses CurrentUser["password"] as an
-- HTTP password).
--   admin: plain password "admin", stored value 'admin' (the same string, no derivation).
--          "admin"/"admin" is also what NewLocalSiteSetupBizRules expects a starter database
--          to hold. Log in as "admin", or "admin@main" to name the company by short name.
--   anon:  the company's anonymous user (Companies.anonymousId). It is signed in through
--          DA.UserLogin.GetAnonymousInfo + GetUserFromUserNameOnly, which do not check a
--          password, so it has none (NULL never matches a typed password).
INSERT INTO [Users] ([id], [companyId], [userName], [password], [enable], [membershipExpires], [firstName], [lastName], [dateCreated], [dateUpdated])
VALUES ('a0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', N'admin', N'admin', 1, NULL, N'Site', N'Administrator', '2024-01-01T00:00:00', '2024-01-01T00:00:00');

INSERT INTO [Users] ([id], [companyId], [userName], [password], [enable], [membershipExpires], [firstName], [lastName], [dateCreated], [dateUpdated])
VALUES ('a0000000-0000-4000-8000-000000000002', 'c0000000-0000-4000-8000-000000000001', N'anon', NULL, 1, NULL, NULL, N'Anonymous', '2024-01-01T00:00:00', '2024-01-01T00:00:00');

-- Contacts share the id of the company / user they describe (getCompany and getUser both
-- call getContactDetail with that id).
INSERT INTO [Contacts] ([id], [companyId], [typeId], [lastName], [firstName], [middleName], [phone], [mobile], [email], [isUser], [companyName], [fileAs], [uniqueTitle], [dateCreated], [dateUpdated])
VALUES ('c0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', NULL, N'Localhost Site', NULL, NULL, NULL, NULL, N'admin@localhost', 0, N'Localhost Site', N'Localhost Site', N'Localhost_Site', '2024-01-01T00:00:00', '2024-01-01T00:00:00');

INSERT INTO [Contacts] ([id], [companyId], [typeId], [lastName], [firstName], [middleName], [phone], [mobile], [email], [isUser], [companyName], [fileAs], [uniqueTitle], [dateCreated], [dateUpdated])
VALUES ('a0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', NULL, N'Administrator', N'Site', NULL, NULL, NULL, N'admin@localhost', 1, NULL, N'Administrator, Site', N'Administrator_Site', '2024-01-01T00:00:00', '2024-01-01T00:00:00');

-- ===== Groups and privileges =====
-- systemType follows UserManagement.UserGroupSystemType: 0 Generic, 1 Admin, 2 Anon.
INSERT INTO [UserGroup] ([id], [companyId], [name], [description], [dateCreated], [dateUpdated], [createdBy], [lastUpdateBy], [autoNotify], [systemType])
VALUES ('b0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', N'Administrators', N'Site administrators', '2024-01-01T00:00:00', NULL, 'a0000000-0000-4000-8000-000000000001', NULL, 0, 1);

INSERT INTO [UserGroup] ([id], [companyId], [name], [description], [dateCreated], [dateUpdated], [createdBy], [lastUpdateBy], [autoNotify], [systemType])
VALUES ('b0000000-0000-4000-8000-000000000002', 'c0000000-0000-4000-8000-000000000001', N'Anonymous', N'Visitors who are not signed in', '2024-01-01T00:00:00', NULL, 'a0000000-0000-4000-8000-000000000001', NULL, 0, 2);

INSERT INTO [UserGroupLink] ([userId], [groupId], [id])
VALUES ('a0000000-0000-4000-8000-000000000001', 'b0000000-0000-4000-8000-000000000001', '90000000-0000-4000-8000-000000000001');

INSERT INTO [UserGroupLink] ([userId], [groupId], [id])
VALUES ('a0000000-0000-4000-8000-000000000002', 'b0000000-0000-4000-8000-000000000002', '90000000-0000-4000-8000-000000000002');

-- PrivilegeLevel.id is the app-function name the code asks for as
-- securityMgr...getPrivilege("AppFunctions.<id>"); privilegeLevel uses Swaf.Security.Privileges
-- (None=0, Derived=1, Execute=2, ReadOnly=3, Edit=4, Add=5, Delete=6).
-- Administrators get Delete (6, the highest) on every app function named literally in the code,
-- plus "DefaultPrivilege" (the fallback GarnoRio.types.cs reads). Anonymous gets ReadOnly (3)
-- as its DefaultPrivilege only.
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'DefaultPrivilege', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'Admin', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ArticleUserComment', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ChangeArticleReparentingLock', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'CreateForumPosts', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageArticles', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageCompany', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageCompanyBackupRestore', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageCompanyConfiguration', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageContactCustomer', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageForumGroups', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageForumPosts', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageManagedServices', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageNotification', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManagePageSecurity', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageProducts', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageProfile', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageSalesOrders', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageSiteSync', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageSlideShows', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageSurvey', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageUserSession', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ManageUsers', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'MediaCacheManagement', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'ReparentArticles', 6);
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000001', N'SetupCompany', 6);

INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000002', N'DefaultPrivilege', 3);

-- ===== Languages =====
INSERT INTO [Languages] ([id], [iso6392], [iso6391], [regionCode], [englishName], [nativeName]) VALUES ('d0000000-0000-4000-8000-000000000001', N'eng', N'en', N'US', N'English', N'English');
INSERT INTO [Languages] ([id], [iso6392], [iso6391], [regionCode], [englishName], [nativeName]) VALUES ('d0000000-0000-4000-8000-000000000002', N'spa', N'es', N'ES', N'Spanish', N'Español');
INSERT INTO [Languages] ([id], [iso6392], [iso6391], [regionCode], [englishName], [nativeName]) VALUES ('d0000000-0000-4000-8000-000000000003', N'fra', N'fr', N'FR', N'French', N'Français');
INSERT INTO [Languages] ([id], [iso6392], [iso6391], [regionCode], [englishName], [nativeName]) VALUES ('d0000000-0000-4000-8000-000000000004', N'deu', N'de', N'DE', N'German', N'Deutsch');

-- ===== Countries and states =====
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'US', N'United States');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'CA', N'Canada');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'GB', N'United Kingdom');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'DE', N'Germany');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'FR', N'France');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'ES', N'Spain');
INSERT INTO [Countries] ([code], [englishName]) VALUES (N'MX', N'Mexico');

INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'CA', N'California');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'FL', N'Florida');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'IL', N'Illinois');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'NY', N'New York');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'TX', N'Texas');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'US', N'WA', N'Washington');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'CA', N'AB', N'Alberta');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'CA', N'BC', N'British Columbia');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'CA', N'ON', N'Ontario');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'CA', N'QC', N'Quebec');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'MX', N'CMX', N'Ciudad de México');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'MX', N'JAL', N'Jalisco');
INSERT INTO [CountryStates] ([countryCode], [shortName], [name]) VALUES (N'MX', N'NLE', N'Nuevo León');

-- ===== A company reached through its own host name, with a site path =====
-- Host "newgui.localhost": Global.asax (Application_AuthorizeRequest) puts sitePath "/NewGui" in
-- front of its page paths, so "/std/X.aspx" is answered by NewGui/std/X.aspx.
-- numPaymentTerms 1: an order that costs something has a payment step (std/CheckoutPaymentInfo.aspx) in its checkout.
INSERT INTO [Companies] ([id], [parentId], [name], [shortName], [anonymousId], [enable], [themeName], [dbConnectionInfo], [autoCreateUser], [autoCreateCompany], [canCreateChildCompanies], [maxUser], [maxChildCompany], [hasApproval], [approvalState])
VALUES ('c0000000-0000-4000-8000-000000000002', 'c0000000-0000-4000-8000-000000000001', N'NewGui Site', N'newgui', 'a0000000-0000-4000-8000-000000000003', 1, N'', NULL, 0, 0, 0, 0, 0, 0, 0);
INSERT INTO [CompanyBasicSettings] ([companyId], [domainNames], [sitePath], [defaultMediaCatalogName], [defaultMediaCache], [defaultCompanyEmail], [canUserSelectTheme], [blogEnabled], [rememberMeTimoutInDays], [defaultCreateNewUser], [hasPaymentTerms], [numPaymentTerms], [requireAuthenticatedUserToCheckout], [checkoutOnAddToCart], [eComMaxNumProducts], [showBuiltInTranslation])
VALUES ('c0000000-0000-4000-8000-000000000002', N'newgui.localhost', N'/NewGui', N'media', N'media', N'admin@localhost', 0, 0, 30, N'', 0, 1, 0, 0, 0, 1);
INSERT INTO [Contacts] ([id], [companyId], [typeId], [lastName], [isUser], [companyName], [fileAs], [uniqueTitle], [dateCreated], [dateUpdated])
VALUES ('c0000000-0000-4000-8000-000000000002', 'c0000000-0000-4000-8000-000000000002', NULL, N'NewGui Site', 0, N'NewGui Site', N'NewGui Site', N'NewGui_Site', '2024-01-01T00:00:00', '2024-01-01T00:00:00');
-- Its own anonymous user (a page of the company signs in the company's anonymous user when the active
-- company differs) in its own Anonymous group.
INSERT INTO [Users] ([id], [companyId], [userName], [password], [enable], [membershipExpires], [firstName], [lastName], [dateCreated], [dateUpdated])
VALUES ('a0000000-0000-4000-8000-000000000003', 'c0000000-0000-4000-8000-000000000002', N'anon', NULL, 1, NULL, NULL, N'Anonymous', '2024-01-01T00:00:00', '2024-01-01T00:00:00');
INSERT INTO [UserGroup] ([id], [companyId], [name], [description], [dateCreated], [dateUpdated], [createdBy], [lastUpdateBy], [autoNotify], [systemType])
VALUES ('b0000000-0000-4000-8000-000000000003', 'c0000000-0000-4000-8000-000000000002', N'Anonymous', N'Visitors who are not signed in', '2024-01-01T00:00:00', NULL, 'a0000000-0000-4000-8000-000000000001', NULL, 0, 2);
INSERT INTO [UserGroupLink] ([userId], [groupId], [id])
VALUES ('a0000000-0000-4000-8000-000000000003', 'b0000000-0000-4000-8000-000000000003', '90000000-0000-4000-8000-000000000003');
INSERT INTO [PrivilegeLevel] ([userGroupId], [id], [privilegeLevel]) VALUES ('b0000000-0000-4000-8000-000000000003', N'DefaultPrivilege', 3);

-- ===== An RSS channel of the main company and its articles =====
-- "/rss.aspx?id=Site-News" (or "/rss/Site-News.aspx") answers the channel: the root article "Site News"
-- and its two child articles of tree "Articles" (keyName is the path of names joined by CHAR(13)).
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [publishAuthorName], [primaryMediaName], [caption], [metaType], [keyword], [isSystem], [readMoreJump], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions], [translationDetails])
VALUES ('e0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', N'Site News', N'Site-News', N'News of the site', N'', N'', N'', N'', N'', N'', 0, N'', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [publishAuthorName], [primaryMediaName], [caption], [metaType], [keyword], [isSystem], [readMoreJump], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions], [translationDetails])
VALUES ('e0000000-0000-4000-8000-000000000002', 'c0000000-0000-4000-8000-000000000001', N'Site opened', N'Site-opened', N'The site is open', N'', N'', N'', N'', N'', N'', 0, N'', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [publishAuthorName], [primaryMediaName], [caption], [metaType], [keyword], [isSystem], [readMoreJump], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions], [translationDetails])
VALUES ('e0000000-0000-4000-8000-000000000003', 'c0000000-0000-4000-8000-000000000001', N'First products', N'First-products', N'The first products are in the shop', N'', N'', N'', N'', N'', N'', 0, N'', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000001', NULL, 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000001');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000002', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000002');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000002', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000002', 'e0000000-0000-4000-8000-000000000002');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000003', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000003');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000003', 'e0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000003', 'e0000000-0000-4000-8000-000000000003');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [lastViewed], [lastChildUpdated], [lastChildUpdatedByUserId], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000001', N'Articles', N'Site News', N'Site News', 'e0000000-0000-4000-8000-000000000001', 0, 2, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001', '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [lastViewed], [lastChildUpdated], [lastChildUpdatedByUserId], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000002', N'Articles', N'Site News' + CHAR(13) + N'Site opened', N'Site opened', 'e0000000-0000-4000-8000-000000000001', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', NULL, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [lastViewed], [lastChildUpdated], [lastChildUpdatedByUserId], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000003', N'Articles', N'Site News' + CHAR(13) + N'First products', N'First products', 'e0000000-0000-4000-8000-000000000001', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', NULL, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [CompanyRssFeeds] ([id], [companyId], [articleId], [includePodCastAttribs], [useBodyAsDescription], [useLastUpdateAsFeedDate], [entireTree], [leafNodes], [orderByDate])
VALUES ('f0000000-0000-4000-8000-000000000001', 'c0000000-0000-4000-8000-000000000001', 'e0000000-0000-4000-8000-000000000001', 0, 0, 0, 0, 0, 0);

-- ===== Sales order statuses (eCom): "eComStatus" and its children of tree "Articles", found by unique title =====
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [isSystem], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions])
VALUES ('e0000000-0000-4000-8000-000000000100', 'c0000000-0000-4000-8000-000000000001', N'Order status', N'eComStatus', N'', N'', 1, N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000100', NULL, 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000100');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000100', N'Articles', N'Order status', N'Order status', 'e0000000-0000-4000-8000-000000000100', 0, 4, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [isSystem], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions])
VALUES ('e0000000-0000-4000-8000-000000000101', 'c0000000-0000-4000-8000-000000000001', N'Open', N'ecom_sysStatus_Open', N'', N'', 1, N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000101', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000101');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000101', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000101', 'e0000000-0000-4000-8000-000000000101');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000101', N'Articles', N'Order status' + CHAR(13) + N'Open', N'Open', 'e0000000-0000-4000-8000-000000000100', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [isSystem], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions])
VALUES ('e0000000-0000-4000-8000-000000000102', 'c0000000-0000-4000-8000-000000000001', N'In progress', N'ecom_sysStatus_InProgress', N'', N'', 1, N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000102', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000102');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000102', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000102', 'e0000000-0000-4000-8000-000000000102');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000102', N'Articles', N'Order status' + CHAR(13) + N'In progress', N'In progress', 'e0000000-0000-4000-8000-000000000100', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [isSystem], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions])
VALUES ('e0000000-0000-4000-8000-000000000103', 'c0000000-0000-4000-8000-000000000001', N'Checked out', N'ecom_sysStatus_CheckedOut', N'', N'', 1, N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000103', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000103');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000103', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000103', 'e0000000-0000-4000-8000-000000000103');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000103', N'Articles', N'Order status' + CHAR(13) + N'Checked out', N'Checked out', 'e0000000-0000-4000-8000-000000000100', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');
INSERT INTO [Articles] ([id], [companyId], [baseTitle], [uniqueTitle], [summary], [body], [isSystem], [translatedTitles], [translatedSummaries], [translatedBodies], [translatedCaptions])
VALUES ('e0000000-0000-4000-8000-000000000104', 'c0000000-0000-4000-8000-000000000001', N'Cancelled', N'ecom_sysStatus_Cancelled', N'', N'', 1, N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />', N'<ArticleTranslations />');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000104', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000104');
INSERT INTO [ObjectTreeNodes] ([id], [parentId], [parentHostId], [objectId]) VALUES ('e0000000-0000-4000-8000-000000000104', 'e0000000-0000-4000-8000-000000000100', 'e0000000-0000-4000-8000-000000000104', 'e0000000-0000-4000-8000-000000000104');
INSERT INTO [ObjectTreeCounts] ([objectId], [treeName], [keyName], [name], [rootId], [depth], [totalL1], [totalL2], [totalL3], [totalL4], [totalViews], [dateUpdated], [dateCreated], [authorId])
VALUES ('e0000000-0000-4000-8000-000000000104', N'Articles', N'Order status' + CHAR(13) + N'Cancelled', N'Cancelled', 'e0000000-0000-4000-8000-000000000100', 1, 0, 0, 0, 0, 0, '2024-01-02T00:00:00', '2024-01-02T00:00:00', 'a0000000-0000-4000-8000-000000000001');

-- ===== Delivery providers of the main company; bizObjType names the get<bizObjType>ShippingMethods rule =====
INSERT INTO [eComDeliveryProviders] ([id], [companyId], [name], [bizObjType]) VALUES ('ec000000-0000-4000-8000-000000000201', 'c0000000-0000-4000-8000-000000000001', N'Local delivery', N'RateTable');
INSERT INTO [eComDeliveryProviders] ([id], [companyId], [name], [bizObjType]) VALUES ('ec000000-0000-4000-8000-000000000202', 'c0000000-0000-4000-8000-000000000001', N'FedEx', N'Fedex');
INSERT INTO [eComDeliveryProviders] ([id], [companyId], [name], [bizObjType]) VALUES ('ec000000-0000-4000-8000-000000000203', 'c0000000-0000-4000-8000-000000000001', N'Store pickup', N'StorePickup');
