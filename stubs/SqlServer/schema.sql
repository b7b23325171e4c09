-- MariaDB database behind the SQL Server stand-in: the gateway's tables that DoSQLReporting reads, with the
-- columns it names, and the SQL login that the report and the tests use.
CREATE DATABASE IF NOT EXISTS RemoteControlGatewayDb;
USE RemoteControlGatewayDb;

CREATE TABLE IF NOT EXISTS PrxComponent (
    ComponentId INT NOT NULL PRIMARY KEY,
    ComponentType INT NOT NULL,
    ServerName VARCHAR(255),
    RunAs VARCHAR(255),
    ComponentVersion VARCHAR(50),
    InstallDate DATETIME,
    InstalledBy VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS PrxGateway (
    GatewayId VARCHAR(36) NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS PrxConfiguration (
    ConfigKey VARCHAR(255) NOT NULL PRIMARY KEY,
    ConfigValue TEXT
);

CREATE TABLE IF NOT EXISTS PrxPIMSetting (
    SettingName VARCHAR(255) NOT NULL PRIMARY KEY,
    SettingValue TEXT
);

CREATE TABLE IF NOT EXISTS PrxGatewaySetting (
    SettingName VARCHAR(255) NOT NULL PRIMARY KEY,
    SettingValue TEXT
);

CREATE TABLE IF NOT EXISTS PrxGatewayProtStatus (
    ProtocolName VARCHAR(50) NOT NULL PRIMARY KEY,
    ActualPort INT,
    StartupPort INT,
    PrimaryAddress VARCHAR(255),
    FullAddress VARCHAR(255),
    ListenerAddressBindings TEXT,
    ProtocolStatus INT
);

CREATE USER IF NOT EXISTS 'prxreport'@'localhost' IDENTIFIED BY 'Report-Pass-1';
GRANT SELECT, INSERT, UPDATE, DELETE ON RemoteControlGatewayDb.* TO 'prxreport'@'localhost';
