-- Schema and start data of the server's database (PostgreSQL 15; stands in for the SQL Server database).
-- Loaded by setup-database.sh into a new, empty database as the role that owns it; psql variable
-- admin_password holds the built-in Admin's first password.
-- Tables and columns are named after the model classes (DALRITRO.Server.Model) and their properties, quoted to keep
-- the case. The sections after the start data add the tables and columns of each job.

-- The schema version; ValidateDatabase compares it with appSettings DatabaseVersion.
CREATE TABLE "DatabaseVersionInfo" (
    "Version" varchar(32) NOT NULL
);

-- Server settings as name/value pairs.
CREATE TABLE "SystemSetting" (
    "Name" varchar(128) PRIMARY KEY,
    "Value" text
);

-- ClientGroupInfo: the client group tree. The root group's PID is the empty Guid.
CREATE TABLE "ClientGroupInfo" (
    "ID" uuid PRIMARY KEY,
    "PID" uuid NOT NULL,
    "GroupName" varchar(256) NOT NULL,
    -- The Active Directory OU (its LDAP path) the group was imported from; NULL for other groups.
    "OUPath" varchar(1024)
);

-- AdminInfo: console accounts. "Password" holds crypt(password, gen_salt('bf')) (pgcrypto) for local
-- accounts; a password p is right when "Password" = crypt(p, "Password"). NULL for domain accounts and AD groups.
CREATE TABLE "AdminInfo" (
    "x_ID" uuid PRIMARY KEY,
    "UserName" varchar(256) NOT NULL,
    "FullName" varchar(256),
    "Password" text,
    "IsADGroup" boolean NOT NULL DEFAULT false,
    "IsEnabled" boolean NOT NULL DEFAULT true,
    "Permission" bigint NOT NULL DEFAULT 0,
    "Role" integer NOT NULL DEFAULT 0,
    "GroupRole" integer NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX "IX_AdminInfo_UserName" ON "AdminInfo" (lower("UserName"));

-- AdminInfo.ManagedClientGroups: the client groups an account manages when its GroupRole is not All.
CREATE TABLE "AdminClientGroup" (
    "AdminID" uuid NOT NULL REFERENCES "AdminInfo" ("x_ID") ON DELETE CASCADE,
    "GroupID" uuid NOT NULL REFERENCES "ClientGroupInfo" ("ID") ON DELETE CASCADE,
    PRIMARY KEY ("AdminID", "GroupID")
);

-- PolicyContentInfo: "PolicyContent" is the whole PolicyContentInfo as XmlSerializer writes it; the columns before
-- it are the authority for those properties. "IsDefault" marks the default policy.
CREATE TABLE "PolicyInfo" (
    "x_ID" uuid PRIMARY KEY,
    "x_Version" integer NOT NULL DEFAULT 1,
    "x_LastModificationPerson" varchar(256),
    "Name" varchar(256) NOT NULL,
    "IsEnabled" boolean NOT NULL DEFAULT true,
    "Priority" integer NOT NULL DEFAULT 0,
    "IsDefault" boolean NOT NULL DEFAULT false,
    "PolicyContent" text
);

-- ClientInfo: the managed clients (x_PolicyName is read from PolicyInfo).
CREATE TABLE "ClientInfo" (
    "x_ID" uuid PRIMARY KEY,
    "HostName" varchar(256),
    "Domain" varchar(256),
    "IsDomainOrWorkgroup" boolean,
    "DomainHostUUID" uuid,
    "MacAddress" varchar(64),
    "IPAddress" varchar(64),
    "SubnetMask" varchar(64),
    "DefaultGateway" varchar(64),
    "PreferredDNS" varchar(64),
    "AlternateDNS" varchar(64),
    "OS" varchar(256),
    "ServicePack" varchar(256),
    "ClientVersion" varchar(64),
    "SolsalixVersion" varchar(64),
    "ManagedClientVersion" varchar(64),
    "GroupID" uuid,
    "PMEnabled" boolean,
    "IsMbaeActive" boolean,
    "IsMelretroActive" boolean,
    "x_PolicyID" uuid,
    "x_PolicyVersion" integer NOT NULL DEFAULT 0,
    "x_LastScanTime" timestamp,
    "x_LastScanResult" text
);

-- AdminLogInfo: the admin event (audit) log. "UserName" and "IPAddress" are the operator's.
CREATE TABLE "AdminLogInfo" (
    "x_ID" bigserial PRIMARY KEY,
    "UserName" varchar(256),
    "IPAddress" varchar(64),
    "LogTime" timestamp NOT NULL,
    "Category" integer NOT NULL,
    "Event" integer NOT NULL,
    "Description" text
);
CREATE INDEX "IX_AdminLogInfo_LogTime" ON "AdminLogInfo" ("LogTime");

-- Start data.
INSERT INTO "DatabaseVersionInfo" ("Version") VALUES ('1.0.0.0');

INSERT INTO "ClientGroupInfo" ("ID", "PID", "GroupName") VALUES
    ('00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1', '00000000-0000-0000-0000-000000000000', 'All Clients'),
    ('484C2AD5-9588-44E8-9739-5EF5A515F95F', '00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1', 'UngroupedClients');

-- The built-in Admin: every right (-1), all client groups.
INSERT INTO "AdminInfo" ("x_ID", "UserName", "FullName", "Password", "IsADGroup", "IsEnabled", "Permission", "Role", "GroupRole")
VALUES ('77070BBE-A6C4-47B3-A61E-DEC2156F298A', 'Admin', 'Administrator', crypt(:'admin_password', gen_salt('bf')),
        false, true, -1, 0, 0);

INSERT INTO "PolicyInfo" ("x_ID", "x_Version", "x_LastModificationPerson", "Name", "IsEnabled", "Priority", "IsDefault", "PolicyContent")
VALUES ('B40FB42E-694C-46FC-B370-14AEE634654E', 1, 'System', 'Default Policy', true, 0, true,
'<PolicyContentInfo>
  <IgnoreList><PlainText /></IgnoreList>
  <ExclusionList><PlainText /></ExclusionList>
  <Protection><IsEnabledProtection>true</IsEnabledProtection></Protection>
  <MBAESetting><IsEnableProtection>true</IsEnableProtection><Techniques><Techniques /></Techniques></MBAESetting>
  <MELRETROSetting><IsEnabled>true</IsEnabled><ExclusionList><PlainText /></ExclusionList></MELRETROSetting>
  <Updater><IsAutoCheck>true</IsAutoCheck><CheckInterval>5</CheckInterval></Updater>
  <SignatureUpdater><IsFromMEEServer>true</IsFromMEEServer></SignatureUpdater>
</PolicyContentInfo>');

-- Notifications and syslog
-- Notification: the e-mail notification settings, one row (none: defaults, notifications off). "NotificationContent" is
-- the whole Notification as XmlSerializer writes it, its SMTP password encrypted with AESEncryption's own key.
CREATE TABLE "Notification" (
    "x_ID" integer PRIMARY KEY CHECK ("x_ID" = 1),
    "NotificationContent" text NOT NULL
);

-- ThreatDetectedThreshold: how threat alerts of one product (AlertProducts) are batched (none: built-in defaults).
CREATE TABLE "ThreatDetectedThreshold" (
    "Product" integer PRIMARY KEY,
    "MinAlertInterval" integer NOT NULL,
    "MaxEventDisplayedPerAlert" integer NOT NULL,
    "TrunkPeriod" integer NOT NULL,
    "MaxAlertPerTrunk" integer NOT NULL
);

-- SyslogConfiguration: where the application's events go, one row ("Protocol": 0 UDP, 1 TCP; "PayloadFormat":
-- 0 RFC 3164, 1 RFC 5424). Start data: off.
CREATE TABLE "SyslogConfiguration" (
    "x_ID" integer PRIMARY KEY CHECK ("x_ID" = 1),
    "Enabled" boolean NOT NULL,
    "ServerAddress" varchar(256),
    "Port" integer,
    "Protocol" integer NOT NULL,
    "PayloadFormat" integer NOT NULL,
    "Facility" smallint,
    "Severity" smallint,
    "ApplicationName" varchar(256)
);
INSERT INTO "SyslogConfiguration" ("x_ID", "Enabled", "Port", "Protocol", "PayloadFormat", "Facility", "Severity", "ApplicationName")
VALUES (1, false, 514, 0, 0, 1, 6, 'DALRITRO');

-- Agents
-- What the agents report on the client row: Status is a StatusEnum; IsOnline and x_LastCommunicationTime are the
-- server's judgement of contact (ClientCache.JudgeClientStatus).
ALTER TABLE "ClientInfo"
    ADD COLUMN "Status" integer NOT NULL DEFAULT 0,
    ADD COLUMN "LogonUser" varchar(256),
    ADD COLUMN "MBAEVersion" varchar(64),
    ADD COLUMN "MELRETROVersion" varchar(64),
    ADD COLUMN "SignatureVersion" varchar(64),
    ADD COLUMN "SignatureUpdateDate" timestamp,
    ADD COLUMN "IsOnline" boolean NOT NULL DEFAULT false,
    ADD COLUMN "x_LastCommunicationTime" timestamp;

-- ClientCommandInfo: commands queued for agents (CommandType is a CommandTypeEnum); StartTime, FinishTime, ErrorCode
-- and ErrorMessage are what the agent reports (ErrorCode 0 = success). GroupFullPath is set for a group command.
CREATE TABLE "ClientCommandInfo" (
    "x_ID" bigserial PRIMARY KEY,
    "ClientID" uuid NOT NULL REFERENCES "ClientInfo" ("x_ID") ON DELETE CASCADE,
    "CommandType" integer NOT NULL,
    "CommandData" text,
    "IsRemoveThreats" boolean NOT NULL DEFAULT false,
    "GroupFullPath" varchar(1024),
    "x_CreateTime" timestamp NOT NULL,
    "x_CreatePerson" varchar(256),
    "StartTime" timestamp,
    "FinishTime" timestamp,
    "ErrorCode" integer,
    "ErrorMessage" text
);
CREATE INDEX "IX_ClientCommandInfo_ClientID" ON "ClientCommandInfo" ("ClientID");

-- ClientSystemLogInfo: operational events sent by agents.
CREATE TABLE "ClientSystemLogInfo" (
    "x_ID" bigserial PRIMARY KEY,
    "ClientID" uuid NOT NULL,
    "HostName" varchar(256),
    "IPAddress" varchar(64),
    "Source" varchar(64),
    "Time" timestamp NOT NULL,
    "LogType" varchar(64),
    "Message" text
);
CREATE INDEX "IX_ClientSystemLogInfo_ClientID" ON "ClientSystemLogInfo" ("ClientID", "Time");

-- ClientSecurityLogInfo: threat detections sent by agents.
CREATE TABLE "ClientSecurityLogInfo" (
    "x_ID" bigserial PRIMARY KEY,
    "ClientID" uuid NOT NULL,
    "HostName" varchar(256),
    "IPAddress" varchar(64),
    "Source" varchar(64),
    "Time" timestamp NOT NULL,
    "ThreatName" varchar(1024),
    "Operation" varchar(256),
    "ObjectScanned" text,
    "Event" varchar(256),
    "LogonUser" varchar(256),
    "Application" varchar(1024),
    "ApplicationFullPath" text,
    "Description" text
);
CREATE INDEX "IX_ClientSecurityLogInfo_ClientID" ON "ClientSecurityLogInfo" ("ClientID", "Time");
CREATE INDEX "IX_ClientSecurityLogInfo_Time" ON "ClientSecurityLogInfo" ("Time");

-- Client groups, clients and policies
-- PolicyDeploymentInfo.IsAllClients of each policy (SetPolicyDeployment).
ALTER TABLE "PolicyInfo" ADD COLUMN "IsAllClients" boolean NOT NULL DEFAULT false;

-- Statistics
-- ClientStatistics: the snapshot of the clients DoClientStatistic stores each night for the dated statistics: per day
-- and client group, the number of clients of each "Kind" and "Name" (policy statistics: name and "Version"). Kinds:
-- Total (Name: the group's name), SOLSALIX, MBAE, Online, DatabaseVersion, PolicyVersion, PM, MBAEState, Deployment.
CREATE TABLE "ClientStatistics" (
    "Day" date NOT NULL,
    "GroupID" uuid NOT NULL,
    "Kind" varchar(32) NOT NULL,
    "Name" varchar(256) NOT NULL,
    "Version" integer NOT NULL DEFAULT 0,
    "Number" integer NOT NULL,
    PRIMARY KEY ("Day", "GroupID", "Kind", "Name", "Version")
);

-- ClientStatusStatistics: clients and online clients per client group at each whole hour (UpdateClientStatusStatistics).
CREATE TABLE "ClientStatusStatistics" (
    "Time" timestamp NOT NULL,
    "GroupID" uuid NOT NULL,
    "TotalClient" integer NOT NULL,
    "OnlineClient" integer NOT NULL,
    PRIMARY KEY ("Time", "GroupID")
);

-- ThreatStatistics: security logs per day, client group and "Kind" (0 threats, 1 exploits = Source MBAE); "Corrected"
-- counts the quarantined ones. The row with the empty GroupID holds the logs of removed clients and marks the day as
-- stored.
CREATE TABLE "ThreatStatistics" (
    "Day" date NOT NULL,
    "GroupID" uuid NOT NULL,
    "Kind" smallint NOT NULL,
    "Detected" integer NOT NULL,
    "Corrected" integer NOT NULL,
    PRIMARY KEY ("Day", "GroupID", "Kind")
);

-- Licensing
-- ProductLicense: the licence key of each product (ProductSettings' product code) and its state with the licence server:
-- Unredeemed (saved, the licence server has not answered yet), Invalid or NotFound (refused by the licence server).
CREATE TABLE "ProductLicense" (
    "ProductCode" varchar(64) PRIMARY KEY,
    "LicenseKey" varchar(512) NOT NULL,
    "State" varchar(16) NOT NULL,
    "Updated" timestamp NOT NULL
);

-- Updates
-- SignatureConfigInfo: the signature update settings, one row: the version, date ("Timestamp", ticks of the meta file's
-- date:) and time of the last download from the update server; the schedule ("AutoDownloadInterval", an
-- UpdateIntervalEnum; NULL: manual downloads only) and the proxy (ProxyServerInfo; "Password" encrypted with
-- AESEncryption's own key). Start data: no download yet, a check every day, no proxy.
CREATE TABLE "SignatureConfigInfo" (
    "x_ID" integer PRIMARY KEY CHECK ("x_ID" = 1),
    "Version" varchar(64),
    "Timestamp" bigint NOT NULL,
    "LastUpdateTime" timestamp NOT NULL,
    "AutoDownloadInterval" integer,
    "IsUseProxyServer" boolean NOT NULL,
    "Address" varchar(256),
    "Port" varchar(16),
    "IsNeedAuthentication" boolean NOT NULL,
    "UserName" varchar(256),
    "Password" text
);
INSERT INTO "SignatureConfigInfo" ("x_ID", "Timestamp", "LastUpdateTime", "AutoDownloadInterval", "IsUseProxyServer", "IsNeedAuthentication")
VALUES (1, 0, '0001-01-01', 9, false, false);

-- Remote computers
-- RemoteInstallClientInfo: the computers found by network scans ("Status": a RemoteComputerStatusEnum value, 99 more
-- when ignored); "Action" and "ActionTime": the last remote action (RemoteComputerActionEnum) started on it.
CREATE TABLE "RemoteInstallClientInfo" (
    "ID" uuid PRIMARY KEY,
    "MacAddress" varchar(64) NOT NULL UNIQUE,
    "HostName" varchar(256),
    "IPAddress" varchar(64),
    "Domain" varchar(256),
    "LastDetectionTime" timestamp NOT NULL,
    "IsManagedClient" boolean NOT NULL,
    "ServerAddress" varchar(256),
    "ManagedClientVersion" varchar(64),
    "SolsalixVersion" varchar(64),
    "MbaeVersion" varchar(64),
    "CoreClientVersion" varchar(64),
    "Status" smallint NOT NULL,
    "ExecutionResult" varchar(256),
    "Action" smallint,
    "ActionTime" timestamp
);
-- ComputerScanTaskInfo: the last network scan, one row.
CREATE TABLE "ComputerScanTaskInfo" (
    "x_ID" integer PRIMARY KEY CHECK ("x_ID" = 1),
    "StartTaskTime" timestamp NOT NULL,
    "FinishTaskTime" timestamp NOT NULL,
    "ScanMode" integer NOT NULL,
    "IPCount" integer NOT NULL,
    "StartIP" varchar(64),
    "EndIP" varchar(64),
    "OrganizationUnit" text,
    "FileName" text,
    "Description" text
);
