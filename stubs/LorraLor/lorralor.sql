-- Stand-in for LorraLor's shared Access database (the back-office program is not here): the tables and
-- columns the connector reads and writes, as an SQLite schema that the OleDb stand-in opens.
-- INT columns come back as Int32, SMALLINT as Int16, as Access's Long Integer and Integer do.
-- Make the file with: sqlite3 /tmp/lorralor/LorraLor.mdb < stubs/LorraLor/lorralor.sql
CREATE TABLE tblCompany (M_VersionLorraLor TEXT, M_VersionRallatia TEXT, M_PDADB TEXT, M_UpdatePersonnel TEXT,
  M_UpdateAssets TEXT, M_UpdateAssetMake TEXT, M_UpdateParts TEXT, M_UpdatePartMake TEXT, M_UpdatePartSource TEXT,
  M_UpdateCancelReason TEXT, M_UpdateCommonFault TEXT, M_UpdateDelayReason TEXT, M_UpdateHoldReason TEXT,
  M_UpdateRejectReason TEXT, M_UpdateSite TEXT, M_UpdateSiteAsset TEXT, M_UpdateAssetCheck TEXT);
INSERT INTO tblCompany (M_VersionLorraLor, M_VersionRallatia) VALUES ('5.05.01', '5.04');

CREATE TABLE tblPersonnel (PersonnelKey INT PRIMARY KEY, M_iUserID INT, M_FirstName TEXT, M_LastName TEXT, M_MobilePhone TEXT,
  M_Email TEXT, M_Password TEXT, M_StartShift DATETIME, M_EndShift DATETIME, M_DisplayPartPrices TEXT,
  M_AllowPartTransfers TEXT, M_UpdateTimes TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblPersonnelShiftTime (PersonnelKey INT, M_StartShift DATETIME, M_EndShift DATETIME);
CREATE TABLE tblPersonnelPart (PersonnelKey INT, M_PartKey INT, M_TransferDateTime DATETIME, M_Quantity DOUBLE,
  M_TransferDirection TEXT);
CREATE TABLE tblUserDevice (M_Device TEXT PRIMARY KEY, M_UserID INT, M_PersonnelKey INT, M_Status TEXT, M_Update TEXT,
  M_Password TEXT);

CREATE TABLE tblJob (M_JobCode TEXT PRIMARY KEY, PersonnelKey INT, M_LatestStatusKey INT, M_LatestStatusDescription TEXT,
  M_LatestStatusNotes TEXT, M_LatestActionDateTime DATETIME, M_JobType TEXT, M_Type TEXT, M_ServiceNumber INT,
  M_Priority TEXT, M_AppointmentDate TEXT, M_TargetDate TEXT, M_SiteKey INT, M_SiteName TEXT, CustName TEXT, EngineerName TEXT,
  M_SiteAddress1 TEXT, M_SiteAddress2 TEXT, M_SiteAddress3 TEXT, M_SiteAddress4 TEXT, M_SitePostCode TEXT,
  M_SiteTelephone TEXT, M_SiteNotes TEXT, M_JobNotes TEXT, M_EngineerNotes TEXT, M_CustomerSignedBy TEXT,
  M_SoundAlarm TEXT, M_Photo1FileName TEXT, M_Photo1Caption TEXT, M_Photo2FileName TEXT, M_Photo2Caption TEXT);
CREATE TABLE tblJobStatus (M_StatusKey INT PRIMARY KEY, M_StatusDescription TEXT);
INSERT INTO tblJobStatus VALUES (1, 'New job'), (2, 'Sent to device'), (3, 'Delivered'), (4, 'Accepted'),
  (5, 'Rejected'), (6, 'Travelling'), (7, 'Working'), (8, 'Complete'), (9, 'Cancelled by engineer'),
  (10, 'On hold'), (11, 'Cancelled'), (12, 'Cancel acknowledged'), (13, 'Attended');
CREATE TABLE tblJobStatusHistory (M_JobCode TEXT, M_ActionDateTime DATETIME, M_StatusKey INT, M_StatusDescription TEXT,
  M_StatusNotes TEXT);
CREATE TABLE tblJobQuestion (M_JobCode TEXT, M_QuestionKey INT, M_Question TEXT, M_Result TEXT, M_AskFirst INT,
  M_Mandatory TEXT);
CREATE TABLE tblJobPart (M_JobCode TEXT, M_DisplayOrder INT, M_SourceCode INT, M_PartKey INT, M_PartCode TEXT,
  M_Description TEXT, M_Quantity DOUBLE, M_CategoryCode INT, M_SubCategoryCode INT);
CREATE TABLE tblJobAsset (M_JobCode TEXT, M_TypeCode INT, M_MakeCode INT, M_ModelKey INT, M_SiteAssetCode INT,
  M_TypeDescription TEXT, M_MakeDescription TEXT, M_ModelDescription TEXT, M_Location TEXT, M_SerialNumber TEXT,
  FaultKey INT, FaultDescription TEXT, ProductKey INT, SiteProductKey INT, M_DisplayAsset TEXT, M_Photo1Taken TEXT,
  M_Photo1FileName TEXT, M_Photo1Caption TEXT, M_Photo2Taken TEXT, M_Photo2FileName TEXT, M_Photo2Caption TEXT);
CREATE TABLE tblJobAssetCheck (M_JobCode TEXT, M_MakeCode INT, M_ModelKey INT, M_SiteAssetCode INT, M_CheckKey INT,
  M_OrderKey INT, M_AttributeType TEXT, M_Description TEXT, M_CheckType TEXT, M_Result TEXT, M_TypeCode INT,
  M_Mandatory TEXT);
CREATE TABLE tblJobPhoto (M_JobCode TEXT, M_PhotoFileName TEXT, M_PhotoCaption TEXT);
CREATE TABLE tblJobAssetPhoto (M_JobCode TEXT, M_SiteAssetCode INT, M_PhotoFileName TEXT, M_PhotoCaption TEXT);
CREATE TABLE tblJobForm (M_JobCode TEXT, M_FileName TEXT, M_Title TEXT, M_DateCreated DATETIME);

CREATE TABLE tblSite (M_SiteKey INT PRIMARY KEY, M_SiteName TEXT, M_SiteAddress1 TEXT, M_SitePostCode TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblSiteAsset (M_SiteAssetCode INT PRIMARY KEY, M_SiteKey INT, M_MakeCode INT, M_ModelKey INT, M_Location TEXT,
  M_SerialNumber TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblAssetMake (M_MakeCode INT PRIMARY KEY, M_MakeDescription TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblAsset (M_ModelKey INT PRIMARY KEY, M_MakeCode INT, M_TypeCode INT, M_TypeDescription TEXT,
  M_ModelDescription TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblAssetCheck (M_ModelKey INT, M_CheckKey INT, M_OrderKey INT, M_CheckType TEXT, M_AttributeType TEXT,
  M_Description TEXT, M_Mandatory TEXT, M_UpdateFlag TEXT, PRIMARY KEY (M_ModelKey, M_CheckKey));
CREATE TABLE tblPartMake (M_MakeCode INT PRIMARY KEY, M_MakeDescription TEXT, M_UpdateFlag TEXT);
CREATE TABLE tblPart (M_PartKey INT PRIMARY KEY, M_PartCode TEXT, M_Description TEXT, M_MakeCode INT, M_SourceCode INT,
  M_UpdateFlag TEXT);
CREATE TABLE tblPartSource (M_SourceCode INT PRIMARY KEY, M_SourceDescription TEXT);
CREATE TABLE tblCancelReason (M_CancelKey INT PRIMARY KEY, M_CancelDescription TEXT);
CREATE TABLE tblHoldReason (M_HoldKey INT PRIMARY KEY, M_HoldDescription TEXT);
CREATE TABLE tblRejectReason (M_RejectKey INT PRIMARY KEY, M_RejectDescription TEXT);
CREATE TABLE tblDelayReason (M_DelayKey INT PRIMARY KEY, M_DelayDescription TEXT);
CREATE TABLE tblCommonFault (M_FaultKey INT PRIMARY KEY, M_FaultDescription TEXT);
