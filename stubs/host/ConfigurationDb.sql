-- Stand-in for the host service's configuration database (SQLite): only the tables and columns the
-- loaders and adapters use, with the seed rows they look up. Make a database with
--   sqlite3 host.db < stubs/host/ConfigurationDb.sql
-- GUIDs are stored as text, booleans as 0/1, times as ISO text.

CREATE TABLE Node(
    ID TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL,
    Enabled INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Historian(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL,
    Acronym TEXT NOT NULL,
    Name TEXT NULL,
    Enabled INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Protocol(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL,
    Name TEXT NOT NULL,
    Type TEXT NOT NULL DEFAULT 'Frame',
    Category TEXT NOT NULL DEFAULT 'Phasor',
    AssemblyName TEXT NOT NULL DEFAULT '',
    TypeName TEXT NOT NULL DEFAULT '',
    LoadOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE SignalType(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Acronym TEXT NOT NULL,
    Suffix TEXT NOT NULL,
    Abbreviation TEXT NOT NULL,
    Source TEXT NOT NULL,
    EngineeringUnits TEXT NULL
);

CREATE TABLE Device(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL,
    UniqueID TEXT NOT NULL DEFAULT (lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-4' || substr(hex(randomblob(2)), 2) || '-a' || substr(hex(randomblob(2)), 2) || '-' || hex(randomblob(6)))),
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT NULL,
    IsConcentrator INTEGER NOT NULL DEFAULT 0,
    HistorianID INTEGER NULL,
    AccessID INTEGER NOT NULL DEFAULT 0,
    ProtocolID INTEGER NULL,
    ConnectionString TEXT NULL,
    FramesPerSecond INTEGER NULL DEFAULT 30,
    TimeAdjustmentTicks INTEGER NOT NULL DEFAULT 0,
    DataLossInterval REAL NOT NULL DEFAULT 5,
    AllowedParsingExceptions INTEGER NOT NULL DEFAULT 10,
    ParsingExceptionWindow REAL NOT NULL DEFAULT 5,
    DelayedConnectionInterval REAL NOT NULL DEFAULT 5,
    AllowUseOfCachedConfiguration INTEGER NOT NULL DEFAULT 1,
    AutoStartDataParsingSequence INTEGER NOT NULL DEFAULT 1,
    SkipDisableRealTimeData INTEGER NOT NULL DEFAULT 0,
    MeasurementReportingInterval INTEGER NOT NULL DEFAULT 100000,
    ConnectOnDemand INTEGER NOT NULL DEFAULT 1,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CreatedBy TEXT NOT NULL DEFAULT '',
    UpdatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedBy TEXT NOT NULL DEFAULT ''
);

CREATE TABLE Measurement(
    PointID INTEGER PRIMARY KEY AUTOINCREMENT,
    SignalID TEXT NOT NULL UNIQUE,
    HistorianID INTEGER NULL,
    DeviceID INTEGER NULL,
    PointTag TEXT NOT NULL,
    AlternateTag TEXT NULL,
    AlternateTagIndexed TEXT GENERATED ALWAYS AS (substr(AlternateTag, 1, 900)) VIRTUAL,
    SignalTypeID INTEGER NOT NULL,
    SignalReference TEXT NOT NULL,
    Adder REAL NOT NULL DEFAULT 0,
    Multiplier REAL NOT NULL DEFAULT 1,
    Description TEXT NULL,
    Internal INTEGER NOT NULL DEFAULT 1,
    Subscribed INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CreatedBy TEXT NOT NULL DEFAULT '',
    UpdatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedBy TEXT NOT NULL DEFAULT ''
);

CREATE TABLE CustomActionAdapter(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL,
    AdapterName TEXT NOT NULL,
    AssemblyName TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NULL,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CreatedBy TEXT NOT NULL DEFAULT '',
    UpdatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedBy TEXT NOT NULL DEFAULT ''
);

CREATE TABLE CustomFilterAdapter(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL,
    AdapterName TEXT NOT NULL,
    AssemblyName TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NULL,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    CreatedBy TEXT NOT NULL DEFAULT '',
    UpdatedOn TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedBy TEXT NOT NULL DEFAULT ''
);

-- Enabled measurements, with the ID "SOURCE:PointID" the adapters key them by
CREATE VIEW ActiveMeasurement AS
SELECT COALESCE(Historian.Acronym, 'LOCAL') || ':' || Measurement.PointID AS ID,
    Measurement.SignalID, Measurement.PointTag, Measurement.AlternateTag, Measurement.SignalReference,
    Device.Acronym AS Device, Measurement.DeviceID, Protocol.Acronym AS Protocol, SignalType.Acronym AS SignalType,
    Measurement.Adder, Measurement.Multiplier, Measurement.Description, Measurement.Internal, Measurement.Subscribed
FROM Measurement
    LEFT JOIN Historian ON Measurement.HistorianID = Historian.ID
    LEFT JOIN Device ON Measurement.DeviceID = Device.ID
    LEFT JOIN Protocol ON Device.ProtocolID = Protocol.ID
    LEFT JOIN SignalType ON Measurement.SignalTypeID = SignalType.ID
WHERE Measurement.Enabled <> 0 AND (Device.ID IS NULL OR Device.Enabled <> 0);

INSERT INTO Node(ID, Name) VALUES('c6f451cb-3935-4354-ad57-cf1d414297a3', 'Default');

INSERT INTO Historian(NodeID, Acronym, Name) VALUES('c6f451cb-3935-4354-ad57-cf1d414297a3', 'PPA', 'Primary Phasor Archive');

INSERT INTO SignalType(Name, Acronym, Suffix, Abbreviation, Source, EngineeringUnits) VALUES('Analog Value', 'ALOG', 'AV', 'AV', 'PMU', NULL);
INSERT INTO SignalType(Name, Acronym, Suffix, Abbreviation, Source, EngineeringUnits) VALUES('Digital Value', 'DIGI', 'DV', 'DV', 'PMU', NULL);
INSERT INTO SignalType(Name, Acronym, Suffix, Abbreviation, Source, EngineeringUnits) VALUES('Calculated Value', 'CALC', 'CV', 'CV', 'PMU', NULL);

INSERT INTO Protocol(Acronym, Name, Type, Category, AssemblyName, TypeName, LoadOrder) VALUES('VirtualInput', 'Virtual Device', 'Frame', 'Virtual', 'TestingAdapters.dll', 'TestingAdapters.VirtualInputAdapter', 15);
INSERT INTO Protocol(Acronym, Name, Type, Category, AssemblyName, TypeName, LoadOrder) VALUES('DNP3', 'DNP3', 'Measurement', 'Device', 'DNP3Adapters.dll', 'DNP3Adapters.DNP3InputAdapter', 12);
