-- Tables of the "Gol" database that the library reads and writes (MySQL / MariaDB dialect).
-- Log tables: CDataModuleLogEvent; Reader, Enterprise, TimeZone, DayLight: CDataModuleGolComm
-- (time zone of a reader, offsets in minutes).

CREATE TABLE IF NOT EXISTS LogApplicationConfig (
  ApplicationCode INT NOT NULL,
  ServiceCode INT NOT NULL,
  Host VARCHAR(64),
  Port INT,
  DateTimeStart DATETIME,
  Path VARCHAR(255),
  PRIMARY KEY (ApplicationCode, ServiceCode)
);

CREATE TABLE IF NOT EXISTS LogCommCenter (
  Code INT NOT NULL AUTO_INCREMENT,
  DateTimeStartTransaction DATETIME NOT NULL,
  TransactionCode INT NOT NULL,
  InterfaceCode INT,
  Host VARCHAR(64),
  Port INT,
  Status INT,
  Type INT,
  DateTimeEndTransaction DATETIME NULL,
  ReaderSerial VARCHAR(32) NULL,
  InterfaceComment VARCHAR(255) NULL,
  PercentDownload DOUBLE NULL,
  File VARCHAR(255) NULL,
  PRIMARY KEY (Code),
  KEY LogCommCenterTransaction (DateTimeStartTransaction, TransactionCode)
);

CREATE TABLE IF NOT EXISTS LogCommCenterInterface (
  InterfaceCode INT NOT NULL,
  Port INT NOT NULL,
  Status INT,
  PRIMARY KEY (InterfaceCode, Port)
);

CREATE TABLE IF NOT EXISTS LogConvertDownloadUpload (
  Code INT NOT NULL AUTO_INCREMENT,
  DateTime DATETIME,
  FileInput VARCHAR(255),
  FileOutput VARCHAR(255),
  Status INT,
  ReaderSerial VARCHAR(32),
  Type INT,
  PRIMARY KEY (Code)
);

CREATE TABLE IF NOT EXISTS TimeZone (
  Code INT NOT NULL,
  Time INT NOT NULL,
  PRIMARY KEY (Code)
);

CREATE TABLE IF NOT EXISTS Enterprise (
  Code INT NOT NULL,
  TimeZoneCode INT,
  PRIMARY KEY (Code)
);

CREATE TABLE IF NOT EXISTS Reader (
  Code INT NOT NULL AUTO_INCREMENT,
  TypeCode INT NOT NULL,
  SerialNumber CHAR(12) NOT NULL,
  EnterpriseCode INT,
  PRIMARY KEY (Code),
  UNIQUE KEY ReaderSerial (TypeCode, SerialNumber)
);

CREATE TABLE IF NOT EXISTS DayLight (
  Code INT NOT NULL AUTO_INCREMENT,
  EnterpriseCode INT NOT NULL,
  DateTimeStart DATETIME,
  DateTimeEnd DATETIME,
  AddTime INT,
  PRIMARY KEY (Code)
);
