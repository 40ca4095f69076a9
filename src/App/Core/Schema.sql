-- The database a new data directory starts with: the tables and columns the core reads.
CREATE TABLE tSPUsers (UserID INTEGER PRIMARY KEY, Loginname TEXT NOT NULL UNIQUE, FullName TEXT, PasswordHash TEXT, Permissions INTEGER NOT NULL DEFAULT 0, UserLanguageID INTEGER);
CREATE TABLE tSSLocalise (ID INTEGER, Language INTEGER, Country TEXT, Name TEXT);
-- The names of the user languages (the host's languages 1 de-DE and 2 en-US) in each of them.
INSERT INTO tSSLocalise (ID, Language, Country, Name) VALUES (1, 1, 'de-DE', 'Deutsch'), (2, 1, 'de-DE', 'Englisch'), (1, 2, 'en-US', 'German'), (2, 2, 'en-US', 'English');
CREATE TABLE tSMConfig (Partition INTEGER PRIMARY KEY, DatapointEventCount INTEGER);
CREATE TABLE tSPPartitionsUsers (PartitionID INTEGER NOT NULL, UserID INTEGER NOT NULL);
CREATE TABLE tSMSynopticsImages (ID INTEGER PRIMARY KEY, Name TEXT, Permissions INTEGER NOT NULL DEFAULT 0, MimeType TEXT, SynopticFilename TEXT);
CREATE TABLE tSPUsersSynopticsImages (UserID INTEGER NOT NULL, SynopticImageID INTEGER NOT NULL, ImageOrder INTEGER);
CREATE TABLE tSMSynoptics (ID INTEGER PRIMARY KEY, Name TEXT, PartitionID INTEGER NOT NULL DEFAULT 0, TextEmbedded INTEGER NOT NULL DEFAULT 0, DisplayActionsVisible INTEGER NOT NULL DEFAULT 0, SynopticOrder INTEGER NOT NULL DEFAULT 0, Enabled INTEGER NOT NULL DEFAULT 1);
CREATE TABLE tSMSynopticsRows (ID INTEGER PRIMARY KEY, SynopticID INTEGER NOT NULL, Name TEXT, RowOrder INTEGER, UplinkUpdateIntervalMilliseconds1 REAL, UplinkUpdateIntervalMilliseconds2 REAL, DatapointID1 INTEGER, DatapointID2 INTEGER, DatapointID3 INTEGER, EnumType1 INTEGER, EnumType2 INTEGER, EnumType3 INTEGER);
CREATE TABLE tSMDatapointTypeConfig (DatapointType INTEGER PRIMARY KEY, DispParam INTEGER, OtherArg INTEGER, FilterArg INTEGER, LowLimit REAL, HighLimit REAL, RangeFullStop REAL, ScaleFactor REAL, MinArg REAL, MaxArg REAL, DecimalPlaces REAL, FormatArg TEXT, TitlesArg TEXT);
CREATE TABLE tSMDatapointTypeConfig_Choose (ChooseID INTEGER NOT NULL, DatapointType INTEGER NOT NULL);
CREATE TABLE tSCDispCombi (ID INTEGER NOT NULL, ChooseID INTEGER NOT NULL, Text TEXT, LanguageID INTEGER, CountryID TEXT, SortOrder INTEGER);
CREATE TABLE Processor (ID INTEGER PRIMARY KEY, Name TEXT NOT NULL, Hostname TEXT, Rack INTEGER NOT NULL DEFAULT 0, Slot INTEGER NOT NULL DEFAULT 0, DeviceType INTEGER NOT NULL DEFAULT 0, ConnectionType INTEGER NOT NULL DEFAULT 1, ConnectTimeout INTEGER, ReceiveTimeout INTEGER, TransmitTimeout INTEGER, BreakDetectionTimeout INTEGER, UseBreakDetection INTEGER NOT NULL DEFAULT 0);
CREATE TABLE SlaveVar (ID INTEGER PRIMARY KEY, Device_ID INTEGER NOT NULL, Field_DG_ID INTEGER, Sign TEXT NOT NULL, DPAddress TEXT, DPLength INTEGER NOT NULL DEFAULT 1, DPStringLength INTEGER, DPRawType INTEGER NOT NULL DEFAULT 0, DPIntegerEncoding INTEGER NOT NULL DEFAULT 0, RefreshIntervalMilliseconds INTEGER, ReadOnly INTEGER NOT NULL DEFAULT 0, IsActive INTEGER NOT NULL DEFAULT 1, DatapointType INTEGER);
