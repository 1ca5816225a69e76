-- The empty mobile database that ProcessMobileRallatia copies and fills from LorraLor's tables: the tables the
-- devices read, with the columns copied to them. Make it beside the service's database with:
-- sqlite3 ../db/emptyrallatia.db3 < emptyrallatia.sql
CREATE TABLE tblSite (M_SiteKey INT PRIMARY KEY, M_SiteName TEXT, M_SiteAddress1 TEXT, M_SitePostCode TEXT);
CREATE TABLE tblSiteAsset (M_SiteAssetCode INT PRIMARY KEY, M_SiteKey INT, M_MakeCode INT, M_ModelKey INT, M_Location TEXT, M_SerialNumber TEXT);
CREATE TABLE tblAssetMake (M_MakeCode INT PRIMARY KEY, M_MakeDescription TEXT);
CREATE TABLE tblAsset (M_ModelKey INT PRIMARY KEY, M_MakeCode INT, M_TypeCode INT, M_TypeDescription TEXT, M_ModelDescription TEXT);
CREATE TABLE tblAssetCheck (M_ModelKey INT, M_CheckKey INT, M_OrderKey INT, M_CheckType TEXT, M_AttributeType TEXT, M_Description TEXT, M_Mandatory TEXT, PRIMARY KEY (M_ModelKey, M_CheckKey));
CREATE TABLE tblPartMake (M_MakeCode INT PRIMARY KEY, M_MakeDescription TEXT);
CREATE TABLE tblPart (M_PartKey INT PRIMARY KEY, M_PartCode TEXT, M_Description TEXT, M_MakeCode INT, M_SourceCode INT);
