-- Database schema for the site (SQL Server / T-SQL).
-- One CREATE TABLE per table named in the project's SQL (100 tables).
-- Columns and types come from the SQL text and @parameter types in the generated
-- *DataAccess classes and from the fields the business rules in 066_Alronia read and write.
-- See db/NOTES-columns.txt for where each column came from and which ones are guesses.
-- Plain style on purpose: no GO, no IF EXISTS, no schema prefix, no foreign keys.

-- ===== Companies, users, groups, logins =====

CREATE TABLE [Companies] (
  [id] uniqueidentifier NOT NULL,
  [parentId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [shortName] nvarchar(100) NULL,
  [anonymousId] uniqueidentifier NULL,
  [enable] bit NULL,
  [themeName] nvarchar(100) NULL,
  [dbConnectionInfo] nvarchar(1000) NULL,
  [autoCreateUser] bit NULL DEFAULT 0,
  [autoCreateCompany] bit NULL DEFAULT 0,
  [canCreateChildCompanies] bit NULL DEFAULT 0,
  [maxUser] int NULL,
  [maxChildCompany] int NULL,
  [hasApproval] bit NULL DEFAULT 0,
  [approvalState] int NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CompanyBasicSettings] (
  [companyId] uniqueidentifier NOT NULL,
  [domainNames] nvarchar(1000) NULL,
  [sitePath] nvarchar(255) NULL,
  [defaultMediaCatalogName] nvarchar(100) NULL,
  [defaultMediaCache] nvarchar(100) NULL,
  [defaultCompanyEmail] nvarchar(255) NULL,
  [canUserSelectTheme] bit NULL DEFAULT 0,
  [blogEnabled] bit NULL,
  [rememberMeTimoutInDays] int NULL DEFAULT 0,
  [defaultCreateNewUser] nvarchar(100) NULL,
  [defaultUserRegistrationUserGroup] uniqueidentifier NULL,
  [defaultUserRegistrationContactType] uniqueidentifier NULL,
  [defaultUserMembershipProductPartId] nvarchar(100) NULL,
  [hasPaymentTerms] bit NULL DEFAULT 0,
  [numPaymentTerms] int NULL DEFAULT 0,
  [requireAuthenticatedUserToCheckout] bit NULL,
  [checkoutOnAddToCart] bit NULL,
  [eComMaxNumProducts] int NULL DEFAULT 0,
  [soProcessingCompleteArticleId] uniqueidentifier NULL,
  [translationId] uniqueidentifier NULL,
  [defaultTimeZone] varchar(100) NULL,
  [showBuiltInTranslation] bit NULL,
  [googleMapKey] nvarchar(255) NULL,
  [googleAnalyticsCode] nvarchar(255) NULL,
  [salesForceUserId] nvarchar(255) NULL,
  [salesForcePassword] nvarchar(255) NULL,
  [facebook] nvarchar(max) NULL,
  [fedex] nvarchar(max) NULL,
  PRIMARY KEY ([companyId])
);

-- Seo: a company's page URL remappings, the whole list as one serialized (BinaryFormatter) value.
CREATE TABLE [CompanyPageUrls] (
  [companyId] uniqueidentifier NOT NULL,
  [urlMappings] varbinary(max) NULL,
  PRIMARY KEY ([companyId])
);

-- Seo: a company's meta tags, each of an article (articleId) or of a page (pageName).
CREATE TABLE [MetaTags] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [articleId] uniqueidentifier NULL,
  [pageName] nvarchar(255) NULL,
  [name] nvarchar(255) NULL,
  [value] nvarchar(max) NULL,
  PRIMARY KEY ([id])
);

-- Alronia file-system caches: a named folder of company files under $BaseFileSysStore$/shortName/name.
CREATE TABLE [FileSysCaches] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

-- UserLogin: password reset requests (open while dateCompleted is NULL).
CREATE TABLE [UserPasswordResetRequests] (
  [id] uniqueidentifier NOT NULL,
  [userId] uniqueidentifier NULL,
  [userName] nvarchar(255) NULL,
  [email] nvarchar(255) NULL,
  [dateCreated] datetime NULL,
  [dateCompleted] datetime NULL,
  [sessionId] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

-- UserLogin: remember-me ids (the browser's "remMe" cookie) of a user, valid until expireDate.
CREATE TABLE [RememberMeIds] (
  [id] nvarchar(100) NOT NULL,
  [userId] uniqueidentifier NULL,
  [expireDate] datetime NULL,
  PRIMARY KEY ([id])
);

-- UserManagement: registrations and invitations (contact: the registering contact, serialized).
CREATE TABLE [UserRegistrations] (
  [id] uniqueidentifier NOT NULL,
  [dateCreated] datetime NULL,
  [dateResponded] datetime NULL,
  [sessionId] nvarchar(100) NULL,
  [email] nvarchar(255) NULL,
  [userName] nvarchar(255) NULL,
  [password] nvarchar(255) NULL,
  [contactId] uniqueidentifier NULL,
  [contactTypeId] uniqueidentifier NULL,
  [userGroupId] uniqueidentifier NULL,
  [isContactInvitationRegistration] bit NULL DEFAULT 0,
  [contact] varbinary(max) NULL,
  PRIMARY KEY ([id])
);

-- UserSession: the articles viewed in a session.
CREATE TABLE [ArticleViews] (
  [id] uniqueidentifier NOT NULL,
  [sessionId] nvarchar(100) NULL,
  [articleId] uniqueidentifier NULL,
  [viewTime] datetime NULL,
  PRIMARY KEY ([id])
);

-- GeoByte: IP addresses with what the geo service told of them (none yet while timeValidated is NULL),
-- and the applications that asked for each.
CREATE TABLE [GeoIpAddresses] (
  [ipAddress] nvarchar(50) NOT NULL,
  [isKnown] bit NULL DEFAULT 0,
  [timeValidated] datetime NULL,
  [countryid] nvarchar(20) NULL,
  [country] nvarchar(100) NULL,
  [regionCode] nvarchar(20) NULL,
  [region] nvarchar(100) NULL,
  [city] nvarchar(100) NULL,
  [timezone] nvarchar(20) NULL,
  [latitude] nvarchar(20) NULL,
  [longitude] nvarchar(20) NULL,
  PRIMARY KEY ([ipAddress])
);

CREATE TABLE [GeoAppIpRequests] (
  [requestingApp] nvarchar(100) NOT NULL,
  [ipAddress] nvarchar(50) NOT NULL,
  [dateRequested] datetime NULL,
  PRIMARY KEY ([requestingApp], [ipAddress])
);

-- Alronia: a display text per business object and column made from its associated list (updateAssociatedListCacheText).
CREATE TABLE [AssociatedListCache] (
  [bizObjId] uniqueidentifier NOT NULL,
  [colName] nvarchar(100) NOT NULL,
  [colValue] nvarchar(max) NULL,
  PRIMARY KEY ([bizObjId], [colName])
);

-- Alronia: pending email verifications (the rule to run when the user comes back, with its data serialized).
CREATE TABLE [UserEmailVerifications] (
  [id] uniqueidentifier NOT NULL,
  [completeBizRule] nvarchar(255) NULL,
  [activateData] varbinary(max) NULL,
  [dateCreated] datetime NULL,
  PRIMARY KEY ([id])
);

-- EditSession: a user's open edit of a business object (the object itself serialized in EditSessionBizObjs).
CREATE TABLE [EditSessions] (
  [id] uniqueidentifier NOT NULL,
  [userId] uniqueidentifier NULL,
  [contextName] nvarchar(255) NULL,
  [startDate] datetime NULL,
  [lastEditDate] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [EditSessionBizObjs] (
  [editSessionId] uniqueidentifier NOT NULL,
  [bizObj] varbinary(max) NULL,
  PRIMARY KEY ([editSessionId])
);

-- UserManagement: memberships a company offers (each also a user group of the same id), their costs, and who is enrolled.
CREATE TABLE [CompanyMemberships] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [description] nvarchar(1000) NULL,
  [createsNewCompany] bit NULL DEFAULT 0,
  [userVisibility] nvarchar(100) NULL,
  [isDefault] bit NULL DEFAULT 0,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CompanyMembershipCosts] (
  [id] uniqueidentifier NOT NULL,
  [membershipId] uniqueidentifier NULL,
  [companyId] uniqueidentifier NULL,
  [cost] money NULL DEFAULT 0,
  [timeLength] int NULL DEFAULT 0,
  [timeType] nvarchar(50) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [UserMemberships] (
  [userId] uniqueidentifier NOT NULL,
  [membershipId] uniqueidentifier NULL,
  [dateEnrolled] datetime NULL,
  PRIMARY KEY ([userId])
);

-- UserManagement: the article limits of a membership (id: the membership's).
CREATE TABLE [ArticleLimits] (
  [id] uniqueidentifier NOT NULL,
  [maxTotalArticles] int NULL,
  [maxImages] int NULL,
  [maxImageSize] int NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [Users] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [userName] nvarchar(255) NULL,
  [password] nvarchar(255) NULL,
  [enable] bit NULL DEFAULT 1,
  [membershipExpires] datetime NULL,
  [firstName] nvarchar(255) NULL,
  [lastName] nvarchar(255) NULL,
  [dateCreated] datetime NULL,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [UserBasicSettings] (
  [userId] uniqueidentifier NOT NULL,
  [defaultTranslation] uniqueidentifier NULL,
  [defaultTimeZone] varchar(100) NULL,
  [themeName] nvarchar(100) NULL,
  [blogEnabled] bit NULL,
  PRIMARY KEY ([userId])
);

CREATE TABLE [UserGroup] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [description] nvarchar(1000) NULL,
  [dateCreated] datetime NULL,
  [dateUpdated] datetime NULL,
  [createdBy] uniqueidentifier NULL,
  [lastUpdateBy] uniqueidentifier NULL,
  [autoNotify] bit NULL,
  [systemType] int NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [UserGroupLink] (
  [userId] uniqueidentifier NOT NULL,
  [groupId] uniqueidentifier NOT NULL,
  [id] uniqueidentifier NULL,
  PRIMARY KEY ([userId], [groupId])
);

CREATE TABLE [PrivilegeLevel] (
  [userGroupId] uniqueidentifier NOT NULL,
  [id] nvarchar(255) NOT NULL,
  [privilegeLevel] int NULL,
  PRIMARY KEY ([userGroupId], [id])
);

CREATE TABLE [UserLogins] (
  [sessionId] nvarchar(100) NOT NULL,
  [userId] uniqueidentifier NULL,
  [anonUser] bit NULL,
  [loginTime] datetime NULL,
  [lastAccessTime] datetime NULL,
  [browserInfo] nvarchar(1000) NULL,
  [referrer] nvarchar(2000) NULL,
  [userIPAddresses] nvarchar(255) NULL,
  [ipsValidated] bit NULL DEFAULT 0,
  PRIMARY KEY ([sessionId])
);

CREATE TABLE [SessionState] (
  [sessionId] nvarchar(100) NOT NULL,
  [userName] nvarchar(255) NULL,
  [lastUpdated] datetime NULL,
  [sessionState] varbinary(max) NULL,
  PRIMARY KEY ([sessionId])
);

CREATE TABLE [SecurePages] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [pageName] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [SiteSyncSettings] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [serverUrl] nvarchar(1000) NULL,
  [remoteCompanyId] uniqueidentifier NULL,
  [localCompanyId] uniqueidentifier NULL,
  [syncMode] nvarchar(50) NULL,
  [conflictMode] nvarchar(50) NULL,
  [direction] nvarchar(50) NULL,
  [lastGoodSync] datetime NULL,
  [dataOptions] nvarchar(max) NULL,
  [isPrimarySync] bit NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [EventNotifications] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [eventId] varchar(255) NULL,
  [emailFrom] varchar(255) NULL,
  [emailTo] varchar(1000) NULL,
  [articleId] uniqueidentifier NULL,
  PRIMARY KEY ([id])
);

-- ===== Localization =====

CREATE TABLE [Languages] (
  [id] uniqueidentifier NOT NULL,
  [iso6392] nvarchar(10) NULL,
  [iso6391] nvarchar(10) NULL,
  [regionCode] nvarchar(10) NULL,
  [englishName] nvarchar(100) NULL,
  [nativeName] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [Translations] (
  [id] uniqueidentifier NOT NULL,
  [languageId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [dateCreated] datetime NULL,
  [lastUpdated] datetime NULL,
  [autoTranslate] bit NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CompanyTranslations] (
  [companyId] uniqueidentifier NOT NULL,
  [translationId] uniqueidentifier NOT NULL,
  [visibleToChildCompanies] bit NULL,
  PRIMARY KEY ([companyId], [translationId])
);

CREATE TABLE [TranslationTexts] (
  [textId] uniqueidentifier NOT NULL,
  [translationId] uniqueidentifier NOT NULL,
  [text] nvarchar(max) NULL,
  PRIMARY KEY ([textId], [translationId])
);

CREATE TABLE [UiControlFields] (
  [viewName] nvarchar(255) NOT NULL,
  [fieldName] nvarchar(255) NOT NULL,
  [textId] uniqueidentifier NULL,
  PRIMARY KEY ([viewName], [fieldName])
);

-- ===== Countries, contacts, addresses =====

CREATE TABLE [Countries] (
  [code] nvarchar(10) NOT NULL,
  [englishName] nvarchar(100) NULL,
  PRIMARY KEY ([code])
);

CREATE TABLE [CountryStates] (
  [countryCode] nvarchar(10) NOT NULL,
  [shortName] nvarchar(10) NOT NULL,
  [name] nvarchar(100) NULL,
  PRIMARY KEY ([countryCode], [shortName])
);

CREATE TABLE [ContactType] (
  [id] uniqueidentifier NOT NULL,
  [name] nvarchar(255) NULL,
  [mapImageName] nvarchar(255) NULL,
  [cacheName] nvarchar(100) NULL,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [Contacts] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [typeId] uniqueidentifier NULL,
  [lastName] nvarchar(255) NULL,
  [firstName] nvarchar(255) NULL,
  [middleName] nvarchar(255) NULL,
  [phone] nvarchar(50) NULL,
  [mobile] nvarchar(50) NULL,
  [email] nvarchar(255) NULL,
  [isUser] bit NULL,
  [avitarImage] nvarchar(255) NULL,
  [location] nvarchar(255) NULL,
  [companyName] nvarchar(255) NULL,
  [fileAs] nvarchar(255) NULL,
  [uniqueTitle] nvarchar(400) NULL,
  [extId] nvarchar(255) NULL,
  [salesForceId] nvarchar(50) NULL,
  [dateCreated] datetime NULL,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

-- Per-object Facebook like button setting (-1 hide, 0 defer, 1 show), by the object's id.
CREATE TABLE [BizObjFacebookLikeOptions] (
  [bizObjId] uniqueidentifier NOT NULL,
  [showLikeButton] int NULL,
  PRIMARY KEY ([bizObjId])
);

-- Services (web site, e-mail, ...) managed for a contact; type is a ManagedServiceTypes nickname.
CREATE TABLE [ManagedServices] (
  [id] uniqueidentifier NOT NULL,
  [contactId] uniqueidentifier NULL,
  [type] nvarchar(50) NULL,
  [name] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [AddressTypes] (
  [id] uniqueidentifier NOT NULL,
  [mapImageName] nvarchar(255) NULL,
  [currentMapImageName] nvarchar(255) NULL,
  [cacheName] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [Addresses] (
  [id] uniqueidentifier NOT NULL,
  [contactId] uniqueidentifier NULL,
  [typeId] uniqueidentifier NULL,
  [street1] nvarchar(255) NULL,
  [street2] nvarchar(255) NULL,
  [street3] nvarchar(255) NULL,
  [city] nvarchar(100) NULL,
  [stateProvince] nvarchar(100) NULL,
  [zipCode] nvarchar(20) NULL,
  [countryCode] nvarchar(10) NULL,
  [longitude] nvarchar(50) NULL,
  [latitude] nvarchar(50) NULL,
  [isPrimary] bit NULL,
  PRIMARY KEY ([id])
);

-- ===== Object tree (articles, companies, ... are nodes) =====

CREATE TABLE [ObjectTreeNodes] (
  [id] uniqueidentifier NOT NULL,
  [parentId] uniqueidentifier NULL,
  [parentHostId] uniqueidentifier NULL,
  [objectId] uniqueidentifier NULL
);

CREATE TABLE [ObjectTreeCounts] (
  [objectId] uniqueidentifier NOT NULL,
  [treeName] nvarchar(255) NULL,
  [keyName] nvarchar(1000) NULL,
  [name] nvarchar(255) NULL,
  [rootId] uniqueidentifier NULL,
  [depth] int NULL,
  [totalL1] int NULL DEFAULT 0,
  [totalL2] int NULL DEFAULT 0,
  [totalL3] int NULL DEFAULT 0,
  [totalL4] int NULL DEFAULT 0,
  [totalViews] int NULL DEFAULT 0,
  [lastViewed] datetime NULL,
  [lastChildUpdated] datetime NULL,
  [lastChildUpdatedByUserId] uniqueidentifier NULL,
  [dateUpdated] datetime NULL,
  [dateCreated] datetime NULL,
  [authorId] uniqueidentifier NULL,
  PRIMARY KEY ([objectId])
);

-- ===== Articles and their extension tables =====

CREATE TABLE [Articles] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [baseTitle] nvarchar(500) NULL,
  [uniqueTitle] nvarchar(400) NULL,
  [summary] nvarchar(max) NULL,
  [body] nvarchar(max) NULL,
  [publishAuthorName] nvarchar(255) NULL,
  [publishDate] datetime NULL,
  [primaryMediaName] nvarchar(500) NULL,
  [caption] nvarchar(1000) NULL,
  [metaType] nvarchar(100) NULL,
  [keyword] nvarchar(1000) NULL,
  [isSystem] bit NULL,
  [readMoreJump] nvarchar(500) NULL,
  [translatedTitles] nvarchar(max) NULL,
  [translatedSummaries] nvarchar(max) NULL,
  [translatedBodies] nvarchar(max) NULL,
  [translatedCaptions] nvarchar(max) NULL,
  [translationDetails] nvarchar(max) NULL,
  [dateCreated] datetime NULL,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleAssociations] (
  [articleId] uniqueidentifier NOT NULL,
  [relatedItemId] uniqueidentifier NOT NULL,
  [associationName] nvarchar(255) NULL
);

CREATE TABLE [ArticleContentFilters] (
  [id] uniqueidentifier NOT NULL,
  [userGroupId] uniqueidentifier NULL,
  [articleType] varchar(100) NULL,
  [stripDisallowedAndSave] bit NULL,
  [wordReplacementFile] nvarchar(500) NULL,
  [allowNothingButSpecified] bit NULL,
  [allowClientScripts] bit NULL,
  [allowIFrames] bit NULL,
  [allowFlashObjects] bit NULL,
  [allowYouTubeFlashObjects] bit NULL,
  [allowOtherObjects] bit NULL,
  [allowTables] bit NULL,
  [allowExternalAnchors] bit NULL,
  [allowExternalImages] bit NULL,
  [allowPBUIH] bit NULL,
  [allowLists] bit NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleFileGroups] (
  [id] uniqueidentifier NOT NULL,
  [articleId] uniqueidentifier NULL,
  [authorizedArticleId] uniqueidentifier NULL,
  [unauthorizedArticleId] uniqueidentifier NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleFileAttachments] (
  [id] uniqueidentifier NOT NULL,
  [fileGroupId] uniqueidentifier NULL,
  [filePathName] nvarchar(1000) NULL,
  [fileCacheName] nvarchar(255) NULL,
  [description] nvarchar(1000) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleFormUserResponses] (
  [id] uniqueidentifier NOT NULL,
  [articleId] uniqueidentifier NULL,
  [userId] uniqueidentifier NULL,
  [lastUpdated] datetime NULL,
  [formData] nvarchar(max) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleKeywords] (
  [id] uniqueidentifier NOT NULL,
  [keywordSetId] uniqueidentifier NULL,
  [keyword] nvarchar(255) NULL,
  [displayName] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ArticleKeywordMatches] (
  [keywordId] uniqueidentifier NOT NULL,
  [articleId] uniqueidentifier NOT NULL,
  [fromAutoMatch] bit NULL DEFAULT 0,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([keywordId], [articleId])
);

-- Category sets (Categories module): their categories are ArticleKeywords rows, the matches ArticleKeywordMatches
-- (articleId holds the id of any business object).
CREATE TABLE [ArticleKeywordSets] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [bizObjId] uniqueidentifier NULL,
  [bizObjType] nvarchar(100) NULL,
  [autoPopulate] bit NULL DEFAULT 0,
  [defaultOpenGraphCategory] nvarchar(255) NULL,
  [dateUpdated] datetime NULL,
  PRIMARY KEY ([id])
);

-- Saved filter/sort criteria (FilterSort module) of a user or a company; options is a serialized FilterSortOptions.
CREATE TABLE [FilterSortSaves] (
  [id] uniqueidentifier NOT NULL,
  [associatedId] uniqueidentifier NULL,
  [groupName] nvarchar(255) NULL,
  [name] nvarchar(255) NULL,
  [isCompanyLevel] bit NULL DEFAULT 0,
  [options] varbinary(max) NULL,
  PRIMARY KEY ([id])
);

-- Instances of dynamic business object types (DynBizObj module); bizObj is the serialized instance.
CREATE TABLE [DynBizObjInstances] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [typeName] nvarchar(255) NULL,
  [bizObj] varbinary(max) NULL,
  PRIMARY KEY ([id])
);

-- ZenneMex quizzes and surveys are articles; these rows add their options and the users' takes.
CREATE TABLE [ZenneMexOptions] (
  [id] uniqueidentifier NOT NULL,
  [typeName] nvarchar(100) NULL,
  [subMetaType] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [ZenneMexUserTakes] (
  [id] uniqueidentifier NOT NULL,
  [flowId] uniqueidentifier NULL,
  [userId] uniqueidentifier NULL,
  [startTime] datetime NULL,
  [endTime] datetime NULL,
  PRIMARY KEY ([id])
);

-- The YouTube account whose videos become articles under an article.
CREATE TABLE [ArticleYoutubeConfigs] (
  [articleId] uniqueidentifier NOT NULL,
  [youTubeAccountName] nvarchar(255) NULL,
  [baseArticleUniqueName] nvarchar(400) NULL,
  PRIMARY KEY ([articleId])
);

CREATE TABLE [Pictures] (
  [id] uniqueidentifier NOT NULL,
  [name] nvarchar(500) NULL,
  [fileName] nvarchar(500) NULL,
  [caption] nvarchar(1000) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CompanyRssFeeds] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [articleId] uniqueidentifier NULL,
  [includePodCastAttribs] bit NULL,
  [useBodyAsDescription] bit NULL,
  [useLastUpdateAsFeedDate] bit NULL,
  [entireTree] bit NULL,
  [leafNodes] bit NULL,
  [orderByDate] bit NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [CompanyMediaLibraries] (
  [id] nvarchar(100) NOT NULL,
  [companyId] uniqueidentifier NOT NULL,
  [libraryName] nvarchar(255) NULL,
  PRIMARY KEY ([companyId], [id])
);

-- ===== Calendars (rows share the id of their Articles row) =====

CREATE TABLE [Calendars] (
  [id] uniqueidentifier NOT NULL,
  [calendarType] nvarchar(50) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CalendarEventTypes] (
  [id] uniqueidentifier NOT NULL,
  [calendarId] uniqueidentifier NULL,
  [backColor] nvarchar(50) NULL,
  [foreColor] nvarchar(50) NULL,
  [useColorForDateArea] bit NULL,
  [allowEnrollment] bit NULL,
  [mapImageName] nvarchar(255) NULL,
  [cacheName] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [CalendarEvents] (
  [id] uniqueidentifier NOT NULL,
  [calendarId] uniqueidentifier NULL,
  [eventTypeId] uniqueidentifier NULL,
  [extraContentId] uniqueidentifier NULL,
  [locationId] uniqueidentifier NULL,
  [startTime] datetime NULL,
  [endTime] datetime NULL,
  [allDayEvent] bit NULL,
  [maxCapacity] int NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

-- The users enrolled in a calendar event (for event types that allow enrollment).
CREATE TABLE [CalendarEventEnrollments] (
  [eventId] uniqueidentifier NOT NULL,
  [userId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([eventId], [userId])
);

-- ===== eCommerce =====

CREATE TABLE [eComProducts] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [partId] nvarchar(100) NULL,
  [supplierPartId] nvarchar(100) NULL,
  [supplierId] uniqueidentifier NULL,
  [manufacturerId] uniqueidentifier NULL,
  [manufacturerPartId] nvarchar(100) NULL,
  [specialSearchTerms] nvarchar(255) NULL,
  [avgCostPrice] money NULL,
  [listPrice] money NULL,
  [sellPrice] money NULL,
  [sellPriceDescription] nvarchar(255) NULL,
  [weight] decimal(18,4) NULL,
  [weightUnit] nvarchar(20) NULL,
  [width] decimal(18,4) NULL,
  [widthUnit] nvarchar(20) NULL,
  [length] decimal(18,4) NULL,
  [lengthUnit] nvarchar(20) NULL,
  [depth] decimal(18,4) NULL,
  [depthUnit] nvarchar(20) NULL,
  [pricingId] char(36) NULL,
  [checkoutWizard] nvarchar(255) NULL,
  [shippingBoxOption] int NULL DEFAULT 0,
  [userFormId] uniqueidentifier NULL,
  [quantityAvailable] int NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComQuantityDiscounts] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [quantity] int NULL,
  [baseDiscount] money NULL,
  [percentCost] decimal(18,4) NULL,
  [bizRuleCalculator] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComProductQuantityDiscounts] (
  [productId] uniqueidentifier NOT NULL,
  [pricingId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([productId], [pricingId])
);

CREATE TABLE [eComTaxes] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [baseAddOn] money NULL,
  [percentCost] decimal(18,4) NULL,
  [bizRuleCalculator] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComProductTaxes] (
  [productId] uniqueidentifier NOT NULL,
  [taxId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([productId], [taxId])
);

CREATE TABLE [eComDiscountsCoded] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [code] nvarchar(100) NULL,
  [baseDiscount] money NULL,
  [percentCost] decimal(18,4) NULL,
  [bizRuleCalculator] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComPaymentTerms] (
  [id] uniqueidentifier NOT NULL,
  [name] nvarchar(255) NULL,
  [bizObjType] nvarchar(255) NULL,
  [mustPayAtCheckOut] bit NULL,
  [externalProcessing] bit NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComCompanyPaymentTerms] (
  [companyId] uniqueidentifier NOT NULL,
  [id] uniqueidentifier NOT NULL,
  PRIMARY KEY ([companyId], [id])
);

CREATE TABLE [eComDeliveryProviders] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [bizObjType] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComCompanyHandlingFees] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [shippingProviderId] uniqueidentifier NULL,
  [deliveryMethodName] nvarchar(255) NULL,
  [baseFee] money NULL,
  [percentCost] decimal(18,4) NULL,
  [bizRuleCalculator] nvarchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComSalesOrders] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [userId] uniqueidentifier NULL,
  [contactId] uniqueidentifier NULL,
  [statusId] uniqueidentifier NULL,
  [paymentTermsId] uniqueidentifier NULL,
  [seqNumber] nvarchar(50) NULL,
  [discountCode] nvarchar(100) NULL,
  [createdDate] datetime NULL,
  [updatedDate] datetime NULL,
  [lastItemChangeDate] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComSalesOrderItems] (
  [id] uniqueidentifier NOT NULL,
  [orderId] uniqueidentifier NULL,
  [idx] int NULL,
  [productId] uniqueidentifier NULL,
  [statusId] uniqueidentifier NULL,
  [quantity] int NULL,
  [price] decimal(18,4) NULL,
  [description] nvarchar(1000) NULL,
  [calculatedProductPartId] varchar(255) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComSalesOrderItemTaxes] (
  [orderItemId] uniqueidentifier NOT NULL,
  [taxId] uniqueidentifier NOT NULL,
  [orderId] uniqueidentifier NULL,
  [total] money NULL,
  PRIMARY KEY ([orderItemId], [taxId])
);

CREATE TABLE [eComOrderDeliveries] (
  [id] uniqueidentifier NOT NULL,
  [orderId] uniqueidentifier NULL,
  [deliveryProviderId] uniqueidentifier NULL,
  [deliveryMethodName] nvarchar(255) NULL,
  [trackingNumber] nvarchar(255) NULL,
  [pickupDate] datetime NULL,
  [calculatedDate] datetime NULL,
  [shippingTotal] decimal(18,4) NULL,
  [handlingTotal] decimal(18,4) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComPaymentInfo_CreditCard] (
  [id] uniqueidentifier NOT NULL,
  [cardType] varchar(50) NULL,
  [cardNumber] varchar(50) NULL,
  [nameOnCard] varchar(255) NULL,
  [securityCode] varchar(10) NULL,
  [expireDate] datetime NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComPaymentInfo_PayPal] (
  [id] uniqueidentifier NOT NULL,
  [paymentStatus] nvarchar(50) NULL,
  [paymentType] nvarchar(50) NULL,
  [orderTime] nvarchar(50) NULL,
  [transactionId] nvarchar(100) NULL,
  [transactionType] nvarchar(50) NULL,
  [pendingReason] nvarchar(100) NULL,
  PRIMARY KEY ([id])
);

-- Commerce tables of the DA.eCom*/eComShipping/eComPayment/eComUserForm/eComWarehouse XML requests.
CREATE TABLE [eComProductCodedDiscounts] (
  [productId] uniqueidentifier NOT NULL,
  [pricingId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([productId], [pricingId])
);

CREATE TABLE [eComSalesOrderStatusHistory] (
  [orderId] uniqueidentifier NOT NULL,
  [statusId] uniqueidentifier NOT NULL,
  [date] datetime NULL
);

CREATE TABLE [eComSalesOrderItemDetails] (
  [orderItemId] uniqueidentifier NOT NULL,
  [itemIndex] int NOT NULL,
  [userFormData] varbinary(max) NULL,
  PRIMARY KEY ([orderItemId], [itemIndex])
);

CREATE TABLE [eComPreCheckOutWizardSteps] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [viewName] nvarchar(255) NULL,
  [completeOption] int NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComUserPaymentTerms] (
  [userId] uniqueidentifier NOT NULL,
  [termId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([userId], [termId])
);

CREATE TABLE [eComWarehouseItems] (
  [id] uniqueidentifier NOT NULL,
  [productId] uniqueidentifier NULL,
  [warehouseId] uniqueidentifier NULL,
  [quantity] int NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComSalesOrderWarehouses] (
  [orderId] uniqueidentifier NOT NULL,
  [warehouseId] uniqueidentifier NULL,
  PRIMARY KEY ([orderId])
);

CREATE TABLE [eComCompanyPaymentProcessors] (
  [companyId] uniqueidentifier NOT NULL,
  [processorId] uniqueidentifier NOT NULL,
  [inUse] bit NULL DEFAULT 0,
  [usingSandbox] bit NULL DEFAULT 0,
  [authorizedOption] int NULL DEFAULT 0,
  [companyConfiguration] varbinary(max) NULL,
  PRIMARY KEY ([companyId], [processorId])
);

CREATE TABLE [eComPaymentProcessorUserGroups] (
  [companyId] uniqueidentifier NOT NULL,
  [processorId] uniqueidentifier NOT NULL,
  [userGroupId] uniqueidentifier NOT NULL,
  PRIMARY KEY ([companyId], [processorId], [userGroupId])
);

CREATE TABLE [eComSalesOrderPayments] (
  [id] uniqueidentifier NOT NULL,
  [orderId] uniqueidentifier NULL,
  [processorId] uniqueidentifier NULL,
  [date] datetime NULL,
  [amount] money NULL,
  [details] varbinary(max) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComShippingBoxes] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [productId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [unitOfDimension] nvarchar(20) NULL,
  [width] decimal(18,4) NULL,
  [length] decimal(18,4) NULL,
  [depth] decimal(18,4) NULL,
  [maxWeight] decimal(18,4) NULL,
  [maxWeightUnit] nvarchar(20) NULL,
  [boxVolume] bigint NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComProviderShippingBoxOptions] (
  [optionId] uniqueidentifier NOT NULL,
  [providerId] uniqueidentifier NULL,
  [boxId] uniqueidentifier NULL,
  [priority] int NULL,
  [baseCost] money NULL,
  [maxWeight] decimal(18,4) NULL,
  [maxWeightUnit] nvarchar(20) NULL,
  PRIMARY KEY ([optionId])
);

CREATE TABLE [eComRateTableDeliveryOptions] (
  [id] uniqueidentifier NOT NULL,
  [companyId] uniqueidentifier NULL,
  [warehouseId] uniqueidentifier NULL,
  [name] nvarchar(255) NULL,
  [rateType] int NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComRateTableOptionFacets] (
  [id] uniqueidentifier NOT NULL,
  [optionId] uniqueidentifier NULL,
  [countryCode] nvarchar(10) NULL,
  [distance] decimal(18,4) NULL,
  [distanceUnit] nvarchar(20) NULL,
  [minOrderAmount] money NULL DEFAULT 0,
  [percentCost] decimal(18,4) NULL DEFAULT 0,
  [baseAddOn] money NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComOrderShippingBoxes] (
  [id] uniqueidentifier NOT NULL,
  [orderId] uniqueidentifier NULL,
  [boxId] uniqueidentifier NULL,
  [boxNumber] int NULL,
  [suggested] bit NULL,
  [name] nvarchar(255) NULL,
  [width] decimal(18,4) NULL,
  [length] decimal(18,4) NULL,
  [depth] decimal(18,4) NULL,
  [dimensionUnit] nvarchar(20) NULL,
  [weight] decimal(18,4) NULL,
  [weightUnit] nvarchar(20) NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComOrderShippingBoxItems] (
  [id] uniqueidentifier NOT NULL,
  [orderShipBoxId] uniqueidentifier NULL,
  [orderId] uniqueidentifier NULL,
  [productId] uniqueidentifier NULL,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComProductUserForms] (
  [id] uniqueidentifier NOT NULL,
  [pricingBizRule] nvarchar(255) NULL,
  [checkoutBizRule] nvarchar(255) NULL,
  [mustHaveFormPerQuantity] bit NULL DEFAULT 0,
  [isOptional] bit NULL DEFAULT 0,
  [optionsChangePricing] bit NULL DEFAULT 0,
  [addOnPrice] money NULL DEFAULT 0,
  PRIMARY KEY ([id])
);

CREATE TABLE [eComOrderItemResponses] (
  [id] uniqueidentifier NOT NULL,
  [orderItemId] uniqueidentifier NULL,
  [quantity] int NULL,
  [dateCreated] datetime NULL,
  [validated] bit NULL DEFAULT 0,
  [customized] bit NULL DEFAULT 0,
  [formData] nvarchar(max) NULL,
  [pricePerItem] money NULL DEFAULT 0,
  PRIMARY KEY ([id])
);
