-- STAND-IN: the part of the MIMEREX database that the programs of this suite use, for MariaDB (the
-- SqlClient stand-in in stubs/SqlClient hands the programs' SQL on to it). Only the tables and
-- columns that their SQL reads or writes, with one system person and the registered-users role.
-- Load it into an empty database: mysql mimerex < stubs/db/mimerex.sql

CREATE TABLE tDb (
    iDbVersion INT NULL,
    Version VARCHAR(50) NULL,
    sDbActivation LONGTEXT NULL
);
INSERT INTO tDb (iDbVersion, Version, sDbActivation) VALUES (100, '111dev', NULL);

CREATE TABLE tblVersion (
    txtActivation LONGTEXT NULL
);

CREATE TABLE tAccount (
    iAccountId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sAccount VARCHAR(255) NULL,
    dCreated DATETIME NULL,
    liCreatedPersonId INT NULL
);

CREATE TABLE tPerson (
    iPersonId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sPerson VARCHAR(255) NULL,
    sFirstName VARCHAR(255) NULL,
    sLastName VARCHAR(255) NULL,
    sPersonLogin VARCHAR(255) NULL,
    SamAccountName VARCHAR(255) NULL,
    sPersonEmail VARCHAR(255) NULL,
    Email2 VARCHAR(255) NULL,
    sPersonPhone VARCHAR(255) NULL,
    sPersonMobile VARCHAR(255) NULL,
    sPersonOffice VARCHAR(255) NULL,
    sPersonDepartment VARCHAR(255) NULL,
    sPersonWorkPosition VARCHAR(255) NULL,
    sPersonPswd VARCHAR(255) NULL,
    mPersonContact LONGTEXT NULL,
    mPersonNotes LONGTEXT NULL,
    sPersonCity VARCHAR(255) NULL,
    sPersonPersonalNumber VARCHAR(255) NULL,
    OutOfOfficeSince DATETIME NULL,
    OutOfOfficeUntil DATETIME NULL,
    iPersonLocaleId INT NULL,
    TimeZone VARCHAR(64) NULL,
    sPersonAdGuid VARCHAR(255) NULL,
    sPersonCountry VARCHAR(255) NULL,
    sPersonCountryAbbr VARCHAR(2) NULL,
    iPersonCountryCode INT NULL,
    sPersonAdPath VARCHAR(1024) NULL,
    sPersonSID VARCHAR(255) NULL,
    sPersonPreferredLanguage VARCHAR(2) NULL,
    bPersonAccountDisabled BIT NOT NULL DEFAULT 0,
    bHidden BIT NOT NULL DEFAULT 0,
    bPersonShared BIT NOT NULL DEFAULT 0,
    bPersonSystem BIT NOT NULL DEFAULT 0,
    bPersonGuest BIT NOT NULL DEFAULT 0,
    PersonBehaviorId INT NOT NULL DEFAULT 1,
    dPersonCreated DATETIME NULL,
    dPersonRemoved DATETIME NULL,
    liAccountId INT NULL,
    liPersonManagerPersonId INT NULL,
    liPersonDelegatePersonId INT NULL,
    PersonPortrait LONGBLOB NULL,
    PersonPortraitHash VARCHAR(255) NULL
);

CREATE TABLE tPersonCust (
    liPersonId INT NOT NULL PRIMARY KEY
);

CREATE TABLE tColumn (
    iColumnId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sTable VARCHAR(255) NULL,
    sColumn VARCHAR(255) NULL,
    sTitle VARCHAR(255) NULL,
    Multiline BIT NOT NULL DEFAULT 0,
    mDescription LONGTEXT NULL,
    bUseColumnValue BIT NOT NULL DEFAULT 0,
    nOrder INT NULL,
    Removed DATETIME NULL,
    Type VARCHAR(50) NULL DEFAULT ''
);

CREATE TABLE tRole (
    iRoleId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sRole VARCHAR(255) NULL,
    RoleBehaviorId INT NULL
);
INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Registered users', 20);

CREATE TABLE tRolePerson (
    liRolePersonPersonId INT NOT NULL,
    liRolePersonRoleId INT NOT NULL
);

-- Each new person gets its row of custom properties.
CREATE TRIGGER trPersonCustInsert AFTER INSERT ON tPerson FOR EACH ROW
    INSERT INTO tPersonCust (liPersonId) VALUES (NEW.iPersonId);

INSERT INTO tPerson (sPerson, sPersonLogin, bPersonSystem, dPersonCreated) VALUES ('System', 'system', 1, UTC_TIMESTAMP());

-- The ids of the persons, not removed, that a login names: by sPersonLogin, or by SamAccountName
-- as given or as its part after '\'. A JSON array, which the stand-in reads with json_table.
CREATE FUNCTION ftPersonFromLogin(login VARCHAR(255)) RETURNS LONGTEXT
    READS SQL DATA
    RETURN (SELECT COALESCE(JSON_ARRAYAGG(iPersonId), '[]') FROM tPerson
            WHERE dPersonRemoved IS NULL
              AND (sPersonLogin = login OR SamAccountName = login OR SamAccountName = SUBSTRING_INDEX(login, CHAR(92), -1)));

-- Stand-ins of the database's own upkeep: this schema has no manager cache, derived role
-- membership or rights cache to refresh, so each does nothing.
CREATE PROCEDURE spUpdatePersonManager() DO 0;
CREATE PROCEDURE spRefreshRolePersonMembership() DO 0;
CREATE PROCEDURE spUpdateHdSectionRightsCache() DO 0;
