-- The database of the portal and of the e-mail service, in MariaDB's dialect, with the rows an
-- installation starts with. Procedure and parameter names are the ones the code passes; a name
-- longer than 64 characters is written as "h" + the MD5 of the name, the rule the SqlClient
-- stand-in applies. Dates that the code sends as text are read with ParseDate.

SET NAMES utf8mb4;

CREATE TABLE AdminConfiguration (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  UserName VARCHAR(255) NOT NULL,
  Password VARCHAR(255) NOT NULL,
  AdminRoleId INT NOT NULL DEFAULT 1,
  FirstLogin INT NOT NULL DEFAULT 1,
  IsEnable TINYINT(1) NOT NULL DEFAULT 1,
  CaptchaOnLogin INT NOT NULL DEFAULT 0,
  CaptchaOnReset INT NOT NULL DEFAULT 0,
  CaptchaConfiguration TEXT NOT NULL,
  RestrictAccess INT NOT NULL DEFAULT 0,
  Access2IPs TEXT NOT NULL,
  DateTimeFormat VARCHAR(50) NOT NULL DEFAULT 'dd/MM/yyyy',
  AdminAuthSettings TEXT NOT NULL,
  LastLoginIP VARCHAR(64) NULL
);

CREATE TABLE LDAPAccounts (
  DomainControllerID INT PRIMARY KEY AUTO_INCREMENT,
  Domain VARCHAR(255) NOT NULL,
  DCName VARCHAR(255) NOT NULL,
  UserName VARCHAR(255) NOT NULL,
  Password VARCHAR(512) NOT NULL,
  DisplayName VARCHAR(255) NOT NULL,
  SecurityType VARCHAR(50) NOT NULL DEFAULT '',
  Configurations LONGTEXT NOT NULL,
  IsDefault INT NOT NULL DEFAULT 0,
  DomainControllerType INT NOT NULL DEFAULT 1,
  DisplayOrderID INT NOT NULL DEFAULT 0
);

CREATE TABLE UserProfileSection (Id INT PRIMARY KEY, SectionName VARCHAR(100) NOT NULL);

-- Rows with DcId 0 are the attributes every new domain controller starts with.
CREATE TABLE UserProfiles (
  UserProfileID INT PRIMARY KEY AUTO_INCREMENT,
  DcId INT NOT NULL,
  ADAttributeId INT NOT NULL DEFAULT 0,
  Caption VARCHAR(255) NOT NULL,
  AttributeName VARCHAR(255) NOT NULL,
  SectionId INT NOT NULL,
  IsEnable TINYINT(1) NOT NULL DEFAULT 1,
  IsCustomAttribute TINYINT(1) NOT NULL DEFAULT 0,
  IsAttributeAddedFromAD TINYINT(1) NOT NULL DEFAULT 1,
  CanUserUpdate TINYINT(1) NOT NULL DEFAULT 1,
  CanUserView TINYINT(1) NOT NULL DEFAULT 1,
  CanSuperAdminUpdate TINYINT(1) NOT NULL DEFAULT 1,
  CanSuperAdminView TINYINT(1) NOT NULL DEFAULT 1,
  IsRequired TINYINT(1) NOT NULL DEFAULT 0,
  MaxCharacter INT NOT NULL DEFAULT 0,
  MinCharacter INT NOT NULL DEFAULT 0,
  AttributeInputType INT NOT NULL DEFAULT 0,
  AttributeConfigurationMetaInfo TEXT NULL,
  ValidatorName VARCHAR(100) NULL,
  ValidatorType INT NOT NULL DEFAULT 0,
  ValidatorMetaInfo TEXT NULL
);

CREATE TABLE DomainUsers (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  UserPrincipalName VARCHAR(255) NOT NULL,
  Email VARCHAR(255) NULL,
  DCid INT NOT NULL,
  RemoteAddress VARCHAR(64) NULL,
  ConfiguredOn DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UpdatedOn DATETIME NULL,
  PwdResetOn DATETIME NULL,
  UnlockAccOn DATETIME NULL,
  BlockedUntil DATETIME NULL,
  PasswordExpiresOn DATETIME NULL,
  MFAType INT NOT NULL DEFAULT 0,
  MfaEnabledForUser INT NOT NULL DEFAULT 0,
  UnlockAccAttempts INT NOT NULL DEFAULT 0,
  ResetPwdAttempts INT NOT NULL DEFAULT 0,
  AuthenticatorKey VARCHAR(64) NULL
);

CREATE TABLE UserAccess (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  DomainUserId INT NOT NULL,
  DomainControllerId INT NOT NULL DEFAULT 0,
  AccessId INT NOT NULL,
  Created DATETIME NOT NULL,
  RemoteAddress VARCHAR(64) NULL
);

CREATE TABLE UserLogs (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  UserId INT NOT NULL,
  Action VARCHAR(100) NULL,
  Description TEXT NULL,
  Timestamp DATETIME NOT NULL,
  LogType VARCHAR(20) NULL,
  IpAddress VARCHAR(64) NULL
);

CREATE TABLE UserFailedLoginAttempts (
  id INT PRIMARY KEY AUTO_INCREMENT,
  DomainUserId INT NOT NULL,
  Timestamp DATETIME NOT NULL,
  Remoteaddress VARCHAR(64) NULL
);

CREATE TABLE SMTPConfig (
  ID INT PRIMARY KEY AUTO_INCREMENT,
  Server VARCHAR(255) NOT NULL,
  Port INT NOT NULL,
  Email VARCHAR(255) NOT NULL,
  PwdEncr VARCHAR(512) NOT NULL,
  IsSSL TINYINT(1) NOT NULL
);

CREATE TABLE EmailLogs (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  FromAddress VARCHAR(255) NULL,
  ToAddress VARCHAR(255) NULL,
  Subject VARCHAR(1000) NULL,
  Error TEXT NULL,
  Created DATETIME NOT NULL
);

-- The password-expiry mail settings of the admin with the same id.
CREATE TABLE PwdExpiryEmailConfig (id INT PRIMARY KEY, Config LONGTEXT NOT NULL);

CREATE TABLE Countries (Alpha2Code CHAR(2) PRIMARY KEY, CountryName VARCHAR(100) NOT NULL);

CREATE TABLE LoginAttributes (Id INT PRIMARY KEY, Attribute VARCHAR(100) NOT NULL, IsChangeable INT NOT NULL);

CREATE TABLE MFATypes (MFATypeId INT PRIMARY KEY, MFAType VARCHAR(100) NOT NULL);

-- Directory attributes that questions of type 2 ask for, per domain controller type.
CREATE TABLE MfaAttributes (
  Id INT PRIMARY KEY,
  Attribute VARCHAR(100) NOT NULL,
  Attribute_View_Name VARCHAR(100) NOT NULL,
  DCType INT NOT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1
);

-- TypeId 1: questions of the system; 2: questions answered from a directory attribute.
CREATE TABLE SecurityQuestions (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  Question VARCHAR(500) NOT NULL,
  TypeId INT NOT NULL,
  AttributeId INT NULL,
  Office365AttributeId INT NULL
);

CREATE TABLE UserQuestionAnswers (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  User_Id INT NOT NULL,
  Question_Id INT NOT NULL,
  Answer VARCHAR(500) NOT NULL
);

CREATE TABLE OUPermissions (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  DomainControllerId INT NOT NULL,
  OUName VARCHAR(255) NOT NULL,
  OUDN VARCHAR(1024) NOT NULL,
  IncludeSubOus TINYINT(1) NOT NULL DEFAULT 0,
  DateAdded DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE AcceptedDomains (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  DomainControllerId INT NOT NULL,
  DomainName VARCHAR(255) NOT NULL,
  IncludeDomain TINYINT(1) NOT NULL,
  DateAdded DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE ClientAuditLogs (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  Username VARCHAR(255) NULL,
  UserDistinguishName VARCHAR(1024) NULL,
  InputParams LONGTEXT NULL,
  Description TEXT NULL,
  LogType VARCHAR(10) NULL,
  IPAddress VARCHAR(64) NULL,
  Action VARCHAR(100) NULL,
  Timestamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE AdminAuditLogs LIKE ClientAuditLogs;

CREATE TABLE ErrorLogs (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  Action VARCHAR(100) NULL,
  Description TEXT NULL,
  ClientIP VARCHAR(64) NULL,
  Timestamp DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE AdLanguage (
  Id INT PRIMARY KEY AUTO_INCREMENT,
  Language VARCHAR(100) NOT NULL,
  FilePath VARCHAR(255) NOT NULL,
  IsRTL TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE Office365Languages (
  Language_Id INT PRIMARY KEY,
  Office365Lang VARCHAR(20) NOT NULL,
  Language VARCHAR(100) NOT NULL
);

-- The rows an installation starts with.
INSERT INTO AdminConfiguration (UserName, Password, CaptchaConfiguration, Access2IPs, AdminAuthSettings) VALUES
  ('admin', 'Admin@123',
   '[{"CaptchaType":"SystemCaptcha","IsEnabled":true,"PublicKey":"","PrivateKey":""},{"CaptchaType":"GoogleCaptcha","IsEnabled":false,"PublicKey":"","PrivateKey":""}]',
   '', '{"DefaultAdminEnabled":true,"DcId":0,"SecurityGroupName":"","Culture":"en-US"}');

INSERT INTO PwdExpiryEmailConfig VALUES (1, '{"EmailBeforePasswordExpire":"","IsEnabled":false,"Subject":"Your password expires soon","SetDays":7}');

INSERT INTO UserProfileSection VALUES (0, 'General'), (1, 'Address'), (2, 'Telephones'), (3, 'Other');

INSERT INTO UserProfiles (DcId, ADAttributeId, Caption, AttributeName, SectionId) VALUES
  (0, 1, 'First name', 'givenName', 0), (0, 2, 'Last name', 'sn', 0), (0, 3, 'Display name', 'displayName', 0),
  (0, 4, 'E-mail', 'mail', 0), (0, 5, 'Street', 'streetAddress', 1), (0, 6, 'City', 'l', 1),
  (0, 7, 'Postal code', 'postalCode', 1), (0, 8, 'Country', 'co', 1), (0, 9, 'Telephone', 'telephoneNumber', 2),
  (0, 10, 'Mobile', 'mobile', 2), (0, 11, 'Title', 'title', 3), (0, 12, 'Department', 'department', 3),
  (0, 13, 'Company', 'company', 3);

INSERT INTO Countries VALUES ('DE', 'Germany'), ('FR', 'France'), ('GB', 'United Kingdom'), ('IN', 'India'),
  ('KR', 'Korea, Republic of'), ('NO', 'Norway'), ('US', 'United States');

INSERT INTO LoginAttributes VALUES (1, 'sAMAccountName', 1), (2, 'userPrincipalName', 1), (3, 'mail', 0);

INSERT INTO MFATypes VALUES (1, 'Question MFA'), (2, 'Email MFA'), (3, 'QR MFA'), (4, 'QR2 MFA'), (5, 'OTP MFA');

INSERT INTO MfaAttributes VALUES (1, 'telephoneNumber', 'Telephone number', 1, 1), (2, 'mobile', 'Mobile number', 1, 1),
  (3, 'postalCode', 'Postal code', 1, 1), (4, 'employeeID', 'Employee ID', 1, 1),
  (5, 'mobilePhone', 'Mobile number', 2, 1), (6, 'postalCode', 'Postal code', 2, 1);

INSERT INTO SecurityQuestions (Question, TypeId, AttributeId, Office365AttributeId) VALUES
  ('What was the name of your first pet?', 1, NULL, NULL),
  ('In which city were you born?', 1, NULL, NULL),
  ('What was the name of your first school?', 1, NULL, NULL),
  ('What is your favourite book?', 1, NULL, NULL),
  ('What is your telephone number?', 2, 1, 5),
  ('What is your mobile number?', 2, 2, 5),
  ('What is your postal code?', 2, 3, 6);

INSERT INTO AdLanguage (Language, FilePath, IsRTL) VALUES ('English', 'English\caption.xml', 0);

INSERT INTO Office365Languages VALUES (1, 'en-US', 'English');

DELIMITER //

-- Dates the code sends as text, in the formats it produces.
CREATE FUNCTION ParseDate(value VARCHAR(64)) RETURNS DATETIME DETERMINISTIC
BEGIN
  IF value REGEXP '^[0-9]{4}-[0-9]{2}-[0-9]{2}' THEN
    RETURN STR_TO_DATE(value, IF(value REGEXP ':', '%Y-%m-%d %H:%i:%s', '%Y-%m-%d'));
  ELSEIF value REGEXP '^[0-9]{1,2}/[0-9]{1,2}/[0-9]{4} [0-9]{1,2}:[0-9]{2}:[0-9]{2} [AP]M$' THEN
    RETURN STR_TO_DATE(value, '%m/%d/%Y %h:%i:%s %p');
  ELSEIF value REGEXP '^[0-9]{1,2}/[0-9]{1,2}/[0-9]{4}' THEN
    RETURN STR_TO_DATE(value, CONCAT(IF(SUBSTRING_INDEX(value, '/', 1) > 12, '%d/%m/%Y', '%m/%d/%Y'), IF(value REGEXP ':', ' %H:%i:%s', '')));
  END IF;
  RETURN NOW();
END //

-- Domain controllers ---------------------------------------------------------------------------

CREATE PROCEDURE spCheckLDAPAccountExists(IN `@Domain` VARCHAR(255), IN `@DomainControllerId` INT)
BEGIN
  SELECT DomainControllerID FROM LDAPAccounts a WHERE a.Domain = `@Domain` AND a.DomainControllerID <> IFNULL(`@DomainControllerId`, 0);
END //

CREATE PROCEDURE spInsLDAPAccounts(IN `@Domain` VARCHAR(255), IN `@DCName` VARCHAR(255), IN `@UserName` VARCHAR(255),
  IN `@Password` VARCHAR(512), IN `@DisplayName` VARCHAR(255), IN `@SecurityType` VARCHAR(50), IN `@IsDefault` INT,
  IN `@DomainControllerType` INT)
BEGIN
  DECLARE newId INT;
  INSERT INTO LDAPAccounts (Domain, DCName, UserName, Password, DisplayName, SecurityType, Configurations, IsDefault, DomainControllerType)
  VALUES (`@Domain`, `@DCName`, `@UserName`, `@Password`, `@DisplayName`, IFNULL(`@SecurityType`, ''),
    '{"BasicPolicy":{"ProfileUpdate":true,"ChangePassword":true,"ForgotPassword":true,"UnlockAccount":true},"AdvancedPolicy":{"FailedAttempts":{"IsEnable":true,"MaxFailedAttempts":"5","WithinTime":"15","UnblockAccountAfter":"30"},"ResetPassword":{"IsEnable":true,"AllowedAttempts":"5"},"UnlockAccount":{"IsEnable":true,"AllowedAttempts":"5"}},"PasswordComplexity":{"MinLength":"8","AlphaCharacters":"1","NumericCharacters":"1","SpecialCharacters":"1","UpperAlphaCharacters":"1"},"MFA":{"IsEnable":true,"SystemQuestions":2,"EnabledMfaTypeId":1,"SystemQuestionVerificationCriteria":2,"ADQuestions":1,"GoogleAuth":false,"MicrosoftAuth":false,"EmailAuth":false}}',
    IFNULL(`@IsDefault`, 0), `@DomainControllerType`);
  SET newId = LAST_INSERT_ID();
  IF NOT EXISTS (SELECT 1 FROM LDAPAccounts WHERE IsDefault = 1 AND DomainControllerID <> newId) THEN
    UPDATE LDAPAccounts SET IsDefault = 1 WHERE DomainControllerID = newId;
  END IF;
  INSERT INTO UserProfiles (DcId, ADAttributeId, Caption, AttributeName, SectionId, IsEnable)
    SELECT newId, ADAttributeId, Caption, AttributeName, SectionId, IsEnable FROM UserProfiles WHERE DcId = 0;
  SELECT newId AS DomainControllerId;
END //

CREATE PROCEDURE spCheckIfDcAlreadyExists(IN `@dcAddress` VARCHAR(255), IN `@DCId` INT)
BEGIN
  SELECT DomainControllerID FROM LDAPAccounts a WHERE a.DisplayName = `@dcAddress` AND a.DomainControllerID <> IFNULL(`@DCId`, 0);
END //

CREATE PROCEDURE spCheckDomainControllerName(IN `@DomainControllerId` INT, IN `@Domain` VARCHAR(255))
BEGIN
  SELECT DomainControllerID FROM LDAPAccounts a WHERE a.Domain = `@Domain` AND a.DomainControllerID <> `@DomainControllerId`;
END //

CREATE PROCEDURE spUpdateDomainController(IN id INT, IN domainName VARCHAR(255), IN dcName VARCHAR(255), IN userName VARCHAR(255),
  IN pwd VARCHAR(512), IN displayName VARCHAR(255), IN securityType VARCHAR(50), IN configurations LONGTEXT)
BEGIN
  UPDATE LDAPAccounts a SET a.Domain = domainName, a.DCName = dcName, a.UserName = userName, a.Password = pwd,
    a.DisplayName = displayName, a.SecurityType = securityType, a.Configurations = configurations
  WHERE a.DomainControllerID = id;
  SELECT CAST(ROW_COUNT() > 0 OR EXISTS (SELECT 1 FROM LDAPAccounts WHERE DomainControllerID = id) AS SIGNED) AS Success;
END //

CREATE PROCEDURE spDeleteDomainController(IN `@DomainControllerId` INT)
BEGIN
  DELETE FROM UserProfiles WHERE DcId = `@DomainControllerId`;
  DELETE FROM OUPermissions WHERE DomainControllerId = `@DomainControllerId`;
  DELETE FROM AcceptedDomains WHERE DomainControllerId = `@DomainControllerId`;
  DELETE FROM LDAPAccounts WHERE DomainControllerID = `@DomainControllerId`;
END //

CREATE PROCEDURE spSetDefaultDC(IN id INT)
BEGIN
  UPDATE LDAPAccounts SET IsDefault = 1 WHERE DomainControllerID = id;
  SELECT CAST(EXISTS (SELECT 1 FROM LDAPAccounts WHERE DomainControllerID = id AND IsDefault = 1) AS SIGNED) AS Success;
END //

CREATE PROCEDURE spGetCountries()
BEGIN
  SELECT Alpha2Code, CountryName FROM Countries ORDER BY CountryName;
END //

CREATE PROCEDURE spGetAllLoginAttributes()
BEGIN
  SELECT Id, Attribute, IsChangeable FROM LoginAttributes ORDER BY Id;
END //

-- OU permissions and accepted domains -------------------------------------------------------------

CREATE PROCEDURE spGetDomainControllerOUPermissions(IN `@DomainControllerId` INT)
BEGIN
  SELECT DomainControllerId, OUName, OUDN, IncludeSubOus, DateAdded FROM OUPermissions o WHERE o.DomainControllerId = `@DomainControllerId`;
END //

CREATE PROCEDURE spGetDomainControllerOus(IN `@DomainControllerId` INT)
BEGIN
  SELECT Id, DomainControllerId, IncludeSubOus, OUName, OUDN, DateAdded FROM OUPermissions o WHERE o.DomainControllerId = `@DomainControllerId`;
END //

CREATE PROCEDURE UX_ADSS_SaveOUAdminPermission(IN `@domainControllerId` INT, IN `@ouName` VARCHAR(255), IN `@ouDistinguishedName` VARCHAR(1024))
BEGIN
  INSERT INTO OUPermissions (DomainControllerId, OUName, OUDN) VALUES (`@domainControllerId`, `@ouName`, `@ouDistinguishedName`);
  SELECT LAST_INSERT_ID();
END //

CREATE PROCEDURE USD_CheckIfOUPermissionExist(IN `@domainControllerId` INT, IN `@ouDistinguishedName` VARCHAR(1024))
BEGIN
  SELECT Id FROM OUPermissions o WHERE o.DomainControllerId = `@domainControllerId` AND o.OUDN = `@ouDistinguishedName`;
END //

CREATE PROCEDURE UX_ADSS_PermissionOUAdmin_Delete(IN `@isCustom` TINYINT(1), IN `@ouPermissionId` INT)
BEGIN
  DELETE FROM OUPermissions WHERE Id = `@ouPermissionId`;
  SELECT CAST(ROW_COUNT() > 0 AS SIGNED);
END //

CREATE PROCEDURE UX_ADSS_PermissionOUAdmin_IncludeSubOUs_Update(IN `@ouPermissionId` INT, IN `@includeSubOUs` TINYINT(1))
BEGIN
  UPDATE OUPermissions SET IncludeSubOus = `@includeSubOUs` WHERE Id = `@ouPermissionId`;
  SELECT CAST(EXISTS (SELECT 1 FROM OUPermissions WHERE Id = `@ouPermissionId`) AS SIGNED);
END //

CREATE PROCEDURE spCheckSelectedSubOUs(IN `@DCId` INT, IN `@OUDN` VARCHAR(1024))
BEGIN
  SELECT COUNT(*) FROM OUPermissions o WHERE o.DomainControllerId = `@DCId` AND o.OUDN LIKE CONCAT('%,', `@OUDN`);
END //

CREATE PROCEDURE USD_GetAcceptedDomains(IN `@domainControllerId` INT)
BEGIN
  SELECT Id, DomainName, DomainControllerId, DateAdded, IncludeDomain FROM AcceptedDomains d WHERE d.DomainControllerId = `@domainControllerId`;
END //

CREATE PROCEDURE USD_SaveAcceptedDomains(IN `@domainControllerId` INT, IN `@domainName` VARCHAR(255), IN `@includeDomain` TINYINT(1))
BEGIN
  DELETE FROM AcceptedDomains WHERE DomainControllerId = `@domainControllerId` AND DomainName = `@domainName`;
  INSERT INTO AcceptedDomains (DomainControllerId, DomainName, IncludeDomain) VALUES (`@domainControllerId`, `@domainName`, `@includeDomain`);
  SELECT LAST_INSERT_ID();
END //

-- Profile attributes -------------------------------------------------------------------------------

CREATE PROCEDURE spGetUserProfileSection()
BEGIN
  SELECT Id, SectionName FROM UserProfileSection ORDER BY Id;
END //

CREATE PROCEDURE spGetUserProfilesData(IN `@DCId` INT, IN `@sectionId` INT, IN `@onlyEnable` TINYINT(1), IN `@userProfileId` INT)
BEGIN
  SELECT UserProfileID, DcId, ADAttributeId, ADAttributeId AS AttributeId, Caption, AttributeName, SectionId,
    IsCustomAttribute, IsEnable, UserProfileID AS AttributeSettingID, AttributeInputType,
    IFNULL(AttributeConfigurationMetaInfo, CONCAT('{"IsRequired":', IF(IsRequired, 'true', 'false'), '}')) AS AttributeConfigurationMetaInfo,
    UserProfileID AS ValidatorID, IFNULL(ValidatorName, '') AS ValidatorName, ValidatorType,
    IFNULL(ValidatorMetaInfo, '{}') AS ValidatorMetaInfo
  FROM UserProfiles p
  WHERE p.DcId = `@DCId`
    AND (`@userProfileId` IS NULL OR p.UserProfileID = `@userProfileId`)
    AND (`@sectionId` IS NULL OR `@sectionId` IN (-1, 6) OR p.SectionId = `@sectionId`)
    AND (IFNULL(`@onlyEnable`, 0) = 0 OR p.IsEnable = 1)
  ORDER BY p.SectionId, p.UserProfileID;
END //

CREATE PROCEDURE spUpdateAttributeStatus(IN `@Active` TINYINT(1), IN `@Id` INT)
BEGIN
  UPDATE UserProfiles SET IsEnable = `@Active` WHERE UserProfileID = `@Id`;
  SELECT CAST(EXISTS (SELECT 1 FROM UserProfiles WHERE UserProfileID = `@Id`) AS SIGNED);
END //

CREATE PROCEDURE spAddCustomAttribute(IN `@Id` INT, IN `@DCId` INT, IN `@SectionId` INT, IN `@IsAttributeAddedFromAD` TINYINT(1),
  IN `@DisplayName` VARCHAR(255), IN `@ADAttributeName` VARCHAR(255), IN `@CanUserUpdate` TINYINT(1), IN `@CanUserView` TINYINT(1),
  IN `@IsRequired` TINYINT(1), IN `@MaxCharacter` INT, IN `@MinCharacter` INT, IN `@CanSuperAdminView` TINYINT(1),
  IN `@CanSuperAdminUpdate` TINYINT(1))
BEGIN
  INSERT INTO UserProfiles (DcId, Caption, AttributeName, SectionId, IsCustomAttribute, IsAttributeAddedFromAD, CanUserUpdate,
    CanUserView, IsRequired, MaxCharacter, MinCharacter, CanSuperAdminView, CanSuperAdminUpdate)
  VALUES (`@DCId`, `@DisplayName`, `@ADAttributeName`, `@SectionId`, 1, `@IsAttributeAddedFromAD`, `@CanUserUpdate`,
    `@CanUserView`, `@IsRequired`, `@MaxCharacter`, `@MinCharacter`, `@CanSuperAdminView`, `@CanSuperAdminUpdate`);
END //

CREATE PROCEDURE spUpdateCustomAttribute(IN `@Id` INT, IN `@DCId` INT, IN `@SectionId` INT, IN `@IsAttributeAddedFromAD` TINYINT(1),
  IN `@DisplayName` VARCHAR(255), IN `@ADAttributeName` VARCHAR(255), IN `@CanUserUpdate` TINYINT(1), IN `@CanUserView` TINYINT(1),
  IN `@IsRequired` TINYINT(1), IN `@ModifyAttribute` TINYINT(1), IN `@MaxCharacter` INT, IN `@MinCharacter` INT,
  IN `@CanSuperAdminUpdate` TINYINT(1), IN `@CanSuperAdminView` TINYINT(1))
BEGIN
  UPDATE UserProfiles SET Caption = `@DisplayName`, SectionId = `@SectionId`, IsAttributeAddedFromAD = `@IsAttributeAddedFromAD`,
    AttributeName = IF(`@ModifyAttribute`, `@ADAttributeName`, AttributeName), CanUserUpdate = `@CanUserUpdate`,
    CanUserView = `@CanUserView`, IsRequired = `@IsRequired`, MaxCharacter = `@MaxCharacter`, MinCharacter = `@MinCharacter`,
    CanSuperAdminUpdate = `@CanSuperAdminUpdate`, CanSuperAdminView = `@CanSuperAdminView`
  WHERE UserProfileID = `@Id` AND DcId = `@DCId`;
END //

CREATE PROCEDURE CustomAttributes_Update(IN attrId INT)
BEGIN
  DELETE FROM UserProfiles WHERE UserProfileID = attrId AND IsCustomAttribute = 1;
  SELECT CAST(ROW_COUNT() > 0 AS SIGNED);
END //

-- MFA and security questions -----------------------------------------------------------------------

CREATE PROCEDURE spGetMfaTypes()
BEGIN
  SELECT MFATypeId, MFAType FROM MFATypes ORDER BY MFATypeId;
END //

CREATE PROCEDURE spGetAllMfaAttributes(IN `@DCType` INT)
BEGIN
  SELECT Id, Attribute FROM MfaAttributes a WHERE a.DCType = `@DCType` AND a.IsActive = 1 ORDER BY Id;
END //

-- Maps a directory-attribute question to the attribute it is answered from.
CREATE PROCEDURE spUpdateMFAAttribute(IN `@MFAMapToAttribute` VARCHAR(100), IN `@Id` INT, IN `@MFATypeId` INT, IN `@AttributeStatus` TINYINT(1))
BEGIN
  UPDATE MfaAttributes SET Attribute = IF(`@MFAMapToAttribute` = '', Attribute, `@MFAMapToAttribute`), IsActive = IFNULL(`@AttributeStatus`, 0)
  WHERE Id = IFNULL(`@Id`, `@MFATypeId`);
  SELECT CAST(EXISTS (SELECT 1 FROM MfaAttributes WHERE Id = IFNULL(`@Id`, `@MFATypeId`)) AS SIGNED);
END //

CREATE PROCEDURE spGetAllQuestions()
BEGIN
  SELECT Id, TypeId, Question, AttributeId, Office365AttributeId FROM SecurityQuestions ORDER BY Id;
END //

CREATE PROCEDURE Get_Question_Details(IN `Id` INT)
BEGIN
  SELECT q.Id, q.Question, q.TypeId, q.AttributeId FROM SecurityQuestions q WHERE q.Id = `Id`;
END //

CREATE PROCEDURE Get_All_Question(IN `TypeId` INT)
BEGIN
  SELECT q.Id, q.Question, q.TypeId, q.AttributeId, q.Office365AttributeId FROM SecurityQuestions q WHERE q.TypeId = `TypeId` ORDER BY q.Id;
END //

CREATE PROCEDURE Add_Security_Question(IN `Question` VARCHAR(500), IN `TypeId` INT, IN `AttributeId` INT)
BEGIN
  INSERT INTO SecurityQuestions (Question, TypeId, AttributeId) VALUES (`Question`, `TypeId`, NULLIF(`AttributeId`, 0));
END //

CREATE PROCEDURE Get_AttributeDetails(IN `AttributeId` INT)
BEGIN
  SELECT a.Attribute_View_Name FROM MfaAttributes a WHERE a.Id = `AttributeId`;
END //

CREATE PROCEDURE Delete_User_Question(IN `Id` INT, IN `UserId` INT)
BEGIN
  DELETE a FROM UserQuestionAnswers a WHERE a.Id = `Id` AND a.User_Id = `UserId`;
END //

CREATE PROCEDURE Delete_User_Questions(IN `UserId` INT)
BEGIN
  DELETE a FROM UserQuestionAnswers a WHERE a.User_Id = `UserId`;
END //

-- The answers come as the rows of a table, sent as JSON; refused ones leave the old answers in place.
CREATE PROCEDURE Me_Update_User_Question_Answers(IN `QuestionAnswers` LONGTEXT, IN `UserId` INT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE a FROM UserQuestionAnswers a WHERE a.User_Id = `UserId`;
  INSERT INTO UserQuestionAnswers (User_Id, Question_Id, Answer)
    SELECT j.User_Id, j.Question_Id, j.Answer FROM JSON_TABLE(`QuestionAnswers`, '$[*]' COLUMNS (
      User_Id INT PATH '$.User_Id', Question_Id INT PATH '$.Question_Id', Answer VARCHAR(500) PATH '$.Answer')) j;
  COMMIT;
END //

CREATE PROCEDURE Get_User_Questions(IN `UserId` INT)
BEGIN
  SELECT a.Id, a.User_Id, a.Answer, q.Question, a.Question_Id FROM UserQuestionAnswers a
    JOIN SecurityQuestions q ON q.Id = a.Question_Id WHERE a.User_Id = `UserId` ORDER BY a.Id;
END //

-- Enrolment (names as EnrollmentManager gives them) ------------------------------------------------

-- AddEnrollment: the new enrolment's id.
CREATE PROCEDURE hfcedcaafc278a565c671b6ebfb738517(IN `77yy77ykOO-_ve-_tyUQ77ynTRrvv73vv73vv71x` VARCHAR(255),
  IN `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9` VARCHAR(255), IN `77yy77ykOO-_ve-_tyUg771c` INT,
  IN `77yy77ykOO-_ve-_tyVr355P355P355z` DATETIME, IN `77yy77ykOO-_ve-_tyc2761Oc2776Oc2764` VARCHAR(64),
  IN `77yy77ykOO-_ve-_tyc2761Oc2776Oc2771` INT)
BEGIN
  INSERT INTO DomainUsers (UserPrincipalName, Email, DCid, PasswordExpiresOn, RemoteAddress, MFAType, MfaEnabledForUser)
  VALUES (`77yy77ykOO-_ve-_tyUQ77ynTRrvv73vv73vv71x`, `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9`, `77yy77ykOO-_ve-_tyUg771c`,
    `77yy77ykOO-_ve-_tyVr355P355P355z`, `77yy77ykOO-_ve-_tyc2761Oc2776Oc2764`, `77yy77ykOO-_ve-_tyc2761Oc2776Oc2771`,
    `77yy77ykOO-_ve-_tyc2761Oc2776Oc2771`);
  SELECT LAST_INSERT_ID() AS `77yy77ykOO-_ve-_tyUg771c`;
END //

-- GetEnrollmentDetail: the enrolment of a user principal name on a domain controller.
CREATE PROCEDURE h61168c0b7214285160b557002bf49957(IN `77yy77ykOO-_ve-_tyUg771c` INT, IN `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9` VARCHAR(255))
BEGIN
  SELECT u.Id AS `77yy77ykOO-_ve-_tyUg771c`, u.UserPrincipalName AS `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9`,
    CAST(u.DCid AS CHAR) AS h2af17e45720c0d0c0d4e49c3cfc6640e, u.RemoteAddress AS `77yy77ykOO-_ve-_tyc2761Oc2776Oc2764`,
    u.BlockedUntil AS `77yy77ykOO-_ve-_tyU577yNOAktr`, u.UnlockAccOn AS `77yy77ykOO-_ve-_tyU577yNOUU_77-977ynx4O--_ve-_vTzvv70VYUo_`,
    u.PwdResetOn AS h509e831b23fbf60e6b984f25a1513439, u.MFAType AS `77yy77ykOO-_ve-_tyc2761Oc2776Oc2771`
  FROM DomainUsers u
  WHERE u.UserPrincipalName = `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9` AND u.DCid = `77yy77ykOO-_ve-_tyUg771c`;
END //

-- UpdateEnrollment: the user's MFA type.
CREATE PROCEDURE `3CFPpOo_RAYe77yy77ykOO-_ve-_tyUGrvv70777-9Nhx7Ou-_vS9A`(IN `77yy77ykOO-_ve-_tyVr355P355P355z` INT,
  IN `77yy77ykOO-_ve-_tyVr355kOc2z` VARCHAR(64), IN `77yy77ykOO-_ve-_tyc2761Oc2768Oc278Oe-_screv73vv70x` INT,
  IN `77yy77ykOO-_ve-_tyc2761Oc2776Oc277` INT)
BEGIN
  UPDATE DomainUsers SET MFAType = `77yy77ykOO-_ve-_tyVr355P355P355z`, MfaEnabledForUser = `77yy77ykOO-_ve-_tyc2761Oc2776Oc277`,
    UpdatedOn = ParseDate(`77yy77ykOO-_ve-_tyVr355kOc2z`)
  WHERE Id = `77yy77ykOO-_ve-_tyc2761Oc2768Oc278Oe-_screv73vv70x`;
END //

-- BlockUser: blocks the enrolment until the given time.
CREATE PROCEDURE hb38705cb882191ee0b0f9d62ad95ee90(IN `77yy77ykOO-_ve-_tyVr55P355ON` INT, IN `77yy77ykOO-_ve-_tyU577yNOAktr` VARCHAR(64))
BEGIN
  UPDATE DomainUsers SET BlockedUntil = ParseDate(`77yy77ykOO-_ve-_tyU577yNOAktr`) WHERE Id = `77yy77ykOO-_ve-_tyVr55P355ON`;
END //

-- UpdateAccountActivity, unlock: the day's unlock and the attempts counted.
CREATE PROCEDURE hbff2343badd22f9f38788c0c3852e7a3(IN `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9` VARCHAR(255),
  IN `77yy77ykOO-_ve-_tyVr355kOc2` VARCHAR(64), IN h87affba3e0d62c7b987bac646d26eb5e INT)
BEGIN
  UPDATE DomainUsers SET UnlockAccOn = ParseDate(`77yy77ykOO-_ve-_tyVr355kOc2`), UnlockAccAttempts = h87affba3e0d62c7b987bac646d26eb5e
  WHERE UserPrincipalName = `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9`;
END //

-- UpdateAccountActivity, password reset.
CREATE PROCEDURE h4430bc0173cf85be0a2fb0e7f5fa78b9(IN `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9` VARCHAR(255),
  IN `77yy77ykOO-_ve-_tyVr355kOc2` VARCHAR(64), IN `77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vV0EAhMa` INT)
BEGIN
  UPDATE DomainUsers SET PwdResetOn = ParseDate(`77yy77ykOO-_ve-_tyVr355kOc2`), ResetPwdAttempts = `77yy77ykOO-_ve-_tyVr355aSe-_vXpOVO-_vV0EAhMa`
  WHERE UserPrincipalName = `77yy77ykOO-_ve-_tyU177yNO--_ve-_vWU477-9`;
END //

CREATE PROCEDURE uGetConfiguredUsers(IN `@dcId` INT, IN `@srt` TINYINT(1), IN `@reportUser` VARCHAR(255))
BEGIN
  SELECT u.Id AS id, u.UserPrincipalName, u.DCid, u.RemoteAddress, u.ConfiguredOn, u.UpdatedOn, u.PwdResetOn, u.UnlockAccOn, u.BlockedUntil
  FROM DomainUsers u
  WHERE (IFNULL(`@dcId`, 0) = 0 OR u.DCid = `@dcId`) AND (IFNULL(`@reportUser`, '') = '' OR u.UserPrincipalName LIKE CONCAT('%', `@reportUser`, '%'))
  ORDER BY IF(`@srt`, u.UserPrincipalName, ''), u.Id;
END //

CREATE PROCEDURE uDelConfiguredUsr(IN `@UsrId` INT)
BEGIN
  DELETE FROM UserQuestionAnswers WHERE User_Id = `@UsrId`;
  DELETE FROM DomainUsers WHERE Id = `@UsrId`;
END //

-- Logs ---------------------------------------------------------------------------------------------

CREATE PROCEDURE IOT_SSP_saveADAuditLogClientPortal(IN `@Username` VARCHAR(255), IN `@UserDistinguishName` VARCHAR(1024),
  IN `@InputParams` LONGTEXT, IN `@Description` TEXT, IN `@LogType` VARCHAR(10), IN `@IPAddress` VARCHAR(64), IN `@Action` VARCHAR(100))
BEGIN
  INSERT INTO ClientAuditLogs (Username, UserDistinguishName, InputParams, Description, LogType, IPAddress, Action)
  VALUES (`@Username`, `@UserDistinguishName`, `@InputParams`, `@Description`, `@LogType`, `@IPAddress`, `@Action`);
END //

CREATE PROCEDURE IOT_SSP_saveADAuditLogsAdminPortal(IN `@Username` VARCHAR(255), IN `@UserDistinguishName` VARCHAR(1024),
  IN `@InputParams` LONGTEXT, IN `@Description` TEXT, IN `@LogType` VARCHAR(10), IN `@IPAddress` VARCHAR(64), IN `@Action` VARCHAR(100))
BEGIN
  INSERT INTO AdminAuditLogs (Username, UserDistinguishName, InputParams, Description, LogType, IPAddress, Action)
  VALUES (`@Username`, `@UserDistinguishName`, `@InputParams`, `@Description`, `@LogType`, `@IPAddress`, `@Action`);
END //

-- A user's audit log, by enrolment and domain controller (0 for all), between two dates.
CREATE PROCEDURE SP_GetAuditLogs(IN `userId` INT, IN `dcId` INT, IN `startDate` DATETIME, IN `endDate` DATETIME)
BEGIN
  SELECT l.Action AS actionType, l.Description AS description, l.Timestamp AS timestamp, l.IPAddress AS ipAddress,
    l.LogType AS logType, l.UserDistinguishName AS userDistinguishName, l.InputParams AS inputParams, l.Username AS userPrincipalName
  FROM ClientAuditLogs l
  -- The portal logs the name the user signed in with: the UPN or the part before its @.
  WHERE (IFNULL(`userId`, 0) = 0 AND IFNULL(`dcId`, 0) = 0 OR EXISTS (SELECT 1 FROM DomainUsers u
      WHERE (IFNULL(`userId`, 0) = 0 OR u.Id = `userId`) AND (IFNULL(`dcId`, 0) = 0 OR u.DCid = `dcId`)
        AND (u.UserPrincipalName = l.Username OR u.UserPrincipalName LIKE CONCAT(l.Username, '@%'))))
    AND l.Timestamp >= `startDate` AND l.Timestamp < DATE_ADD(`endDate`, INTERVAL 1 DAY)
  ORDER BY l.Timestamp DESC;
END //

CREATE PROCEDURE SP_GetAdminAuditLogs(IN `startDate` DATETIME, IN `endDate` DATETIME)
BEGIN
  SELECT l.Action AS actionType, l.Description AS description, l.Timestamp AS timestamp, l.IPAddress AS ipAddress,
    l.LogType AS logType, l.UserDistinguishName AS userDistinguishName, l.InputParams AS inputParams, l.Username AS userPrincipalName
  FROM AdminAuditLogs l
  WHERE l.Timestamp >= `startDate` AND l.Timestamp < DATE_ADD(`endDate`, INTERVAL 1 DAY)
  ORDER BY l.Timestamp DESC;
END //

CREATE PROCEDURE SP_AddUserLogs(IN `@userId` INT, IN `@action` VARCHAR(100), IN `@description` TEXT, IN `@timestamp` VARCHAR(64),
  IN `@logType` VARCHAR(20), IN `@ipAddress` VARCHAR(64))
BEGIN
  INSERT INTO UserLogs (UserId, Action, Description, Timestamp, LogType, IpAddress)
  VALUES (`@userId`, `@action`, `@description`, ParseDate(`@timestamp`), `@logType`, `@ipAddress`);
END //

CREATE PROCEDURE SP_AddUserAccessLogs(IN `@userId` INT, IN `@accessId` INT, IN `@timestamp` VARCHAR(64), IN `@ipAddress` VARCHAR(64))
BEGIN
  INSERT INTO UserAccess (DomainUserId, DomainControllerId, AccessId, Created, RemoteAddress)
  SELECT `@userId`, IFNULL((SELECT DCid FROM DomainUsers WHERE Id = `@userId`), 0), `@accessId`, ParseDate(`@timestamp`), `@ipAddress`;
END //

CREATE PROCEDURE SP_GetUserAccessLogs(IN `@userId` INT, IN `@accessId` INT)
BEGIN
  SELECT a.DomainUserId AS userId, a.AccessId AS accessId, a.Created AS timestamp FROM UserAccess a
  WHERE a.DomainUserId = `@userId` AND a.AccessId = `@accessId` ORDER BY a.Created DESC;
END //

CREATE PROCEDURE spAddErrorLog(IN `Action` VARCHAR(100), IN `Description` TEXT, IN `ClientIP` VARCHAR(64))
BEGIN
  INSERT INTO ErrorLogs (Action, Description, ClientIP) VALUES (`Action`, `Description`, `ClientIP`);
END //

CREATE PROCEDURE spGetErrorAuditLogs(IN `StartDate` DATETIME, IN `EndDate` DATETIME)
BEGIN
  SELECT e.Action, e.Description, e.Timestamp FROM ErrorLogs e
  WHERE e.Timestamp >= `StartDate` AND e.Timestamp < DATE_ADD(`EndDate`, INTERVAL 1 DAY) ORDER BY e.Timestamp DESC;
END //

CREATE PROCEDURE spAddFailedLogin(IN `UserId` INT, IN `DateTime` VARCHAR(64), IN `IPAddress` VARCHAR(64))
BEGIN
  INSERT INTO UserFailedLoginAttempts (DomainUserId, Timestamp, Remoteaddress) VALUES (`UserId`, ParseDate(`DateTime`), `IPAddress`);
END //

CREATE PROCEDURE spDeleteFailedLogins(IN `UserId` INT)
BEGIN
  DELETE f FROM UserFailedLoginAttempts f WHERE f.DomainUserId = `UserId`;
END //

-- Failed sign-ins of the user within the last minutes (TimeSpan is the negative minute count).
CREATE PROCEDURE spGetFailedLogins(IN `UserId` INT, IN `TimeSpan` INT)
BEGIN
  SELECT COUNT(*) FROM UserFailedLoginAttempts f
  WHERE f.DomainUserId = `UserId` AND f.Timestamp >= DATE_ADD(NOW(), INTERVAL `TimeSpan` MINUTE);
END //

-- Settings -----------------------------------------------------------------------------------------

CREATE PROCEDURE spSaveAdminAuthSettings(IN `@Request` TEXT)
BEGIN
  UPDATE AdminConfiguration SET AdminAuthSettings = `@Request`;
END //

CREATE PROCEDURE uGetSMTPConfig()
BEGIN
  SELECT ID, Server, Port, Email, PwdEncr, IsSSL FROM SMTPConfig ORDER BY ID DESC LIMIT 1;
END //

CREATE PROCEDURE spGetLanguageOffice365(IN `@Lang` VARCHAR(100))
BEGIN
  SELECT l.Language_Id, l.Office365Lang, l.Language FROM Office365Languages l WHERE IFNULL(`@Lang`, '') = '' OR l.Language = `@Lang`;
END //

-- The e-mail service -------------------------------------------------------------------------------

CREATE PROCEDURE spGetSmtpSettings()
BEGIN
  SELECT Email, PwdEncr, IsSSL, Server, Port FROM SMTPConfig ORDER BY ID DESC LIMIT 1;
END //

-- Enrolled users of a domain controller type, with the date their password expires (NULL when unknown).
CREATE PROCEDURE spGetEnrolledUserList(IN `@DcType` INT)
BEGIN
  SELECT u.Email, u.PasswordExpiresOn FROM DomainUsers u JOIN LDAPAccounts a ON a.DomainControllerID = u.DCid
  WHERE a.DomainControllerType = `@DcType`;
END //

CREATE PROCEDURE spGetPasswordExpiryConfig()
BEGIN
  SELECT Config FROM PwdExpiryEmailConfig ORDER BY id LIMIT 1;
END //

DELIMITER ;
