-- Schema and start data of the server's database (PostgreSQL 15; stands in for the SQL Server database).
-- Loaded by setup-database.sh into a new, empty database as the role that owns it; psql variable
-- admin_password holds the built-in Admin's first password.
-- Tables and columns are named after the model classes (DALRITRO.Server.Model) and their properties, quoted to keep
-- the case. Later issues add the tables and columns their jobs store.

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
