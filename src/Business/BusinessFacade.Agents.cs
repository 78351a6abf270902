using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Reflection;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using Npgsql;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// What the agents report and the commands they are sent.
    /// </summary>
    public partial class BusinessFacade
    {
        private static readonly Guid UngroupedClientGroupID = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");

        /// <summary>
        /// The columns a registering agent writes.
        /// </summary>
        private static readonly string[] RegisterColumns =
        {
            "HostName", "Domain", "IsDomainOrWorkgroup", "DomainHostUUID", "MacAddress", "IPAddress", "SubnetMask",
            "DefaultGateway", "PreferredDNS", "AlternateDNS", "OS", "ServicePack", "ClientVersion", "SolsalixVersion",
            "ManagedClientVersion", "GroupID", "PMEnabled", "IsMbaeActive", "IsMelretroActive", "x_PolicyID",
            "x_PolicyVersion", "Status", "LogonUser", "MBAEVersion", "MELRETROVersion", "SignatureVersion",
            "SignatureUpdateDate", "IsOnline", "x_LastCommunicationTime"
        };

        private static List<PropertyInfo> _clientColumns;

        /// <summary>
        /// Stores or re-links a registering client and returns the stored client; ouFullPath may be null.
        /// The agents pass false for option; its meaning is not known from the callers.
        /// A known client (same ID, or same host name and MAC address) keeps its group and its policy (when that
        /// still exists); a new one gets the group imported from its OU, else the group it names, else the
        /// ungrouped-clients group.
        /// </summary>
        public ClientInfo RegisterClient(ClientInfo clientInfo, bool option, string ouFullPath, out bool isNewClient)
        {
            bool isNew = false;
            ClientInfo registered = RunAgentSql(connection =>
            {
                ClientInfo stored = null;
                if (clientInfo.x_ID != Guid.Empty)
                {
                    stored = connection.QueryFirstOrDefault<ClientInfo>(
                        "SELECT * FROM \"ClientInfo\" WHERE \"x_ID\" = @x_ID", new { clientInfo.x_ID });
                }
                if (stored == null && !string.IsNullOrEmpty(clientInfo.HostName) && !string.IsNullOrEmpty(clientInfo.MacAddress))
                {
                    stored = connection.QueryFirstOrDefault<ClientInfo>(
                        "SELECT * FROM \"ClientInfo\" WHERE lower(\"HostName\") = lower(@HostName) AND \"MacAddress\" = @MacAddress",
                        new { clientInfo.HostName, clientInfo.MacAddress });
                }

                isNew = stored == null;
                if (isNew)
                {
                    if (clientInfo.x_ID == Guid.Empty)
                    {
                        clientInfo.x_ID = Guid.NewGuid();
                    }
                    clientInfo.GroupID = ChooseGroupForNewClient(connection, clientInfo.GroupID, ouFullPath);
                }
                else
                {
                    clientInfo.x_ID = stored.x_ID;
                    clientInfo.GroupID = stored.GroupID ?? ChooseGroupForNewClient(connection, clientInfo.GroupID, ouFullPath);
                    if (stored.x_PolicyID.HasValue && PolicyCache.Current.GetPolicyByID(stored.x_PolicyID.Value) != null)
                    {
                        clientInfo.x_PolicyID = stored.x_PolicyID;
                        clientInfo.x_PolicyVersion = stored.x_PolicyVersion;
                    }
                }
                clientInfo.IsOnline = true;
                clientInfo.x_LastCommunicationTime = DateTime.Now;

                connection.Execute(
                    "INSERT INTO \"ClientInfo\" (\"x_ID\", " + string.Join(", ", RegisterColumns.Select(c => "\"" + c + "\"")) + ") " +
                    "VALUES (@x_ID, " + string.Join(", ", RegisterColumns.Select(c => "@" + c)) + ") " +
                    "ON CONFLICT (\"x_ID\") DO UPDATE SET " +
                    string.Join(", ", RegisterColumns.Select(c => c == "DomainHostUUID"
                        ? "\"DomainHostUUID\" = COALESCE(EXCLUDED.\"DomainHostUUID\", \"ClientInfo\".\"DomainHostUUID\")"
                        : "\"" + c + "\" = EXCLUDED.\"" + c + "\"")),
                    clientInfo);

                return connection.QuerySingle<ClientInfo>(
                    "SELECT c.*, p.\"Name\" AS \"x_PolicyName\" FROM \"ClientInfo\" c " +
                    "LEFT JOIN \"PolicyInfo\" p ON p.\"x_ID\" = c.\"x_PolicyID\" WHERE c.\"x_ID\" = @x_ID",
                    new { clientInfo.x_ID });
            });
            isNewClient = isNew;
            return registered;
        }

        /// <summary>
        /// Updates the stored client original.x_ID: original holds the old values of the columns that change,
        /// update sets their new values. May throw ChangeConflictException, SqlExceedColumnSizeException or
        /// SqlDateTimeOverflowException.
        /// Only the columns whose value update changed are written; an unknown client throws ChangeConflictException.
        /// </summary>
        public void UpdateClientInfo(ClientInfo original, Action<ClientInfo> update)
        {
            List<PropertyInfo> columns = GetClientColumns();
            var changed = new ClientInfo();
            foreach (PropertyInfo property in typeof(ClientInfo).GetProperties().Where(p => p.CanWrite))
            {
                property.SetValue(changed, property.GetValue(original));
            }
            update(changed);

            var sets = new List<string>();
            var parameters = new DynamicParameters();
            parameters.Add("x_ID", original.x_ID);
            foreach (PropertyInfo property in columns)
            {
                object value = property.GetValue(changed);
                if (!Equals(property.GetValue(original), value))
                {
                    sets.Add("\"" + property.Name + "\" = @" + property.Name);
                    parameters.Add(property.Name, value is Enum ? Convert.ToInt32(value) : value);
                }
            }
            if (sets.Count == 0)
            {
                return;
            }

            int rows = RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientInfo\" SET " + string.Join(", ", sets) + " WHERE \"x_ID\" = @x_ID", parameters));
            if (rows == 0)
            {
                throw new ChangeConflictException(string.Format("Client {0} is not in the database.", original.x_ID));
            }
        }

        /// <summary>
        /// Stores the client's status.
        /// </summary>
        public void UpdateClientStatus(Guid clientID, StatusEnum status)
        {
            RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientInfo\" SET \"Status\" = @status WHERE \"x_ID\" = @clientID",
                new { clientID, status = (int)status }));
        }

        /// <summary>
        /// Stores the user logged on at the client (the row is written only when the user changed).
        /// </summary>
        public void UpdateClientLogonUser(Guid clientID, string logonUser)
        {
            RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientInfo\" SET \"LogonUser\" = @logonUser WHERE \"x_ID\" = @clientID AND \"LogonUser\" IS DISTINCT FROM @logonUser",
                new { clientID, logonUser }));
        }

        /// <summary>
        /// Stores the client's signature database version and its update date.
        /// </summary>
        public void UpdateClientDatabase(Guid clientID, string databaseVersion, DateTime updateDate)
        {
            RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientInfo\" SET \"SignatureVersion\" = @databaseVersion, \"SignatureUpdateDate\" = @updateDate WHERE \"x_ID\" = @clientID",
                new { clientID, databaseVersion, updateDate }));
        }

        /// <summary>
        /// Stores the agent version.
        /// </summary>
        public void UpdateClientVersion(Guid clientID, string version)
        {
            UpdateClientColumn(clientID, "ClientVersion", version);
        }

        /// <summary>
        /// Stores the MBAE component version.
        /// </summary>
        public void UpdateMBAEVersion(Guid clientID, string version)
        {
            UpdateClientColumn(clientID, "MBAEVersion", version);
        }

        /// <summary>
        /// Stores the MELRETRO component version.
        /// </summary>
        public void UpdateMELRETROVersion(Guid clientID, string version)
        {
            UpdateClientColumn(clientID, "MELRETROVersion", version);
        }

        /// <summary>
        /// The commands waiting for the client (never null): those it has not started yet, oldest first.
        /// </summary>
        public List<ClientCommandInfo> GetNewCommandByClientID(Guid clientID)
        {
            return RunAgentSql(connection => connection.Query<ClientCommandInfo>(
                "SELECT \"x_ID\", \"CommandType\", \"CommandData\", \"IsRemoveThreats\" FROM \"ClientCommandInfo\" " +
                "WHERE \"ClientID\" = @clientID AND \"StartTime\" IS NULL AND \"FinishTime\" IS NULL ORDER BY \"x_ID\"",
                new { clientID }).ToList());
        }

        /// <summary>
        /// Records the start of a command at the client; a command the client was not sent throws
        /// ChangeConflictException.
        /// </summary>
        public void StartCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime)
        {
            int rows = RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientCommandInfo\" SET \"StartTime\" = @startTime WHERE \"x_ID\" = @commandID AND \"ClientID\" = @clientID",
                new { clientID, commandID, startTime }));
            if (rows == 0)
            {
                throw new ChangeConflictException(string.Format("Command {0} ({1}) of client {2} is not in the database.", commandID, commandType, clientID));
            }
        }

        /// <summary>
        /// Records the end of a command at the client and its result. For a definition update, a non-empty
        /// errorMessage is the client's new signature version and is stored on the client. A command the client
        /// was not sent throws ChangeConflictException.
        /// </summary>
        public void FinishCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
        {
            RunAgentSql(connection =>
            {
                int rows = connection.Execute(
                    "UPDATE \"ClientCommandInfo\" SET \"StartTime\" = COALESCE(\"StartTime\", @startTime), \"FinishTime\" = @finishTime, " +
                    "\"ErrorCode\" = @errorCode, \"ErrorMessage\" = @errorMessage WHERE \"x_ID\" = @commandID AND \"ClientID\" = @clientID",
                    new { clientID, commandID, startTime, finishTime, errorCode, errorMessage });
                if (rows == 0)
                {
                    throw new ChangeConflictException(string.Format("Command {0} ({1}) of client {2} is not in the database.", commandID, commandType, clientID));
                }
                if (commandType == CommandTypeEnum.DatabaseForceUpdate && !string.IsNullOrEmpty(errorMessage))
                {
                    connection.Execute(
                        "UPDATE \"ClientInfo\" SET \"SignatureVersion\" = @errorMessage, \"SignatureUpdateDate\" = @finishTime WHERE \"x_ID\" = @clientID",
                        new { clientID, errorMessage, finishTime });
                }
                return rows;
            });
        }

        /// <summary>
        /// Queues the command for the clients (or the group named by clientGroupFullPath); clientIDList gets
        /// the clients to flag, or null.
        /// </summary>
        public bool SendCommand(CommandTypeEnum commandType, bool isRemoveThreats, string clientGroupFullPath, ClientInfo[] clients, out List<Guid> clientIDList)
        {
            List<Guid> ids = clients.Select(c => c.x_ID).Distinct().ToList();
            InsertCommands(ids, commandType, null, isRemoveThreats, clientGroupFullPath);
            clientIDList = ids;
            return true;
        }

        /// <summary>
        /// Queues a restore-from-quarantine command for the clients; the command data holds the paths, separated
        /// by "|" (a character Windows paths cannot hold).
        /// </summary>
        public void SendRestoreCommand(List<ClientInfo> clients, List<string> threatPath)
        {
            InsertCommands(clients.Select(c => c.x_ID).Distinct().ToList(), CommandTypeEnum.Restore,
                string.Join("|", threatPath ?? new List<string>()), false, null);
        }

        /// <summary>
        /// Stores one command per client, in one transaction.
        /// </summary>
        private void InsertCommands(List<Guid> clientIDs, CommandTypeEnum commandType, string commandData, bool isRemoveThreats, string groupFullPath)
        {
            RunAgentSql(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    DateTime now = DateTime.Now;
                    foreach (Guid clientID in clientIDs)
                    {
                        connection.Execute(
                            "INSERT INTO \"ClientCommandInfo\" (\"ClientID\", \"CommandType\", \"CommandData\", \"IsRemoveThreats\", " +
                            "\"GroupFullPath\", \"x_CreateTime\", \"x_CreatePerson\") " +
                            "VALUES (@clientID, @commandType, @commandData, @isRemoveThreats, @groupFullPath, @now, @userName)",
                            new { clientID, commandType = (int)commandType, commandData, isRemoveThreats, groupFullPath, now, userName = _userName },
                            transaction);
                    }
                    transaction.Commit();
                }
                return clientIDs.Count;
            });
        }

        /// <summary>
        /// Stores system logs sent by agents (one transaction).
        /// </summary>
        private static void InsertSystemLogs(List<ClientSystemLogInfo> logs)
        {
            RunAgentSql(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    connection.Execute(
                        "INSERT INTO \"ClientSystemLogInfo\" (\"ClientID\", \"HostName\", \"IPAddress\", \"Source\", \"Time\", \"LogType\", \"Message\") " +
                        "VALUES (@ClientID, @HostName, @IPAddress, @Source, @Time, @LogType, @Message)",
                        logs, transaction);
                    transaction.Commit();
                }
                return logs.Count;
            });
        }

        /// <summary>
        /// Stores security logs sent by the client (one transaction); an entry without host name or address
        /// gets the client's.
        /// </summary>
        private static void InsertSecurityLogs(ClientInfo client, List<ClientSecurityLogInfo> logs)
        {
            foreach (ClientSecurityLogInfo log in logs)
            {
                log.ClientID = client.x_ID;
                log.HostName = string.IsNullOrEmpty(log.HostName) ? client.HostName : log.HostName;
                log.IPAddress = string.IsNullOrEmpty(log.IPAddress) ? client.IPAddress : log.IPAddress;
            }
            RunAgentSql(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    connection.Execute(
                        "INSERT INTO \"ClientSecurityLogInfo\" (\"ClientID\", \"HostName\", \"IPAddress\", \"Source\", \"Time\", \"ThreatName\", " +
                        "\"Operation\", \"ObjectScanned\", \"Event\", \"LogonUser\", \"Application\", \"ApplicationFullPath\", \"Description\") " +
                        "VALUES (@ClientID, @HostName, @IPAddress, @Source, @Time, @ThreatName, @Operation, @ObjectScanned, @Event, " +
                        "@LogonUser, @Application, @ApplicationFullPath, @Description)",
                        logs, transaction);
                    transaction.Commit();
                }
                return logs.Count;
            });
        }

        /// <summary>
        /// The group of a new client: the group imported from its OU, else the group it names when that exists,
        /// else the ungrouped-clients group.
        /// </summary>
        private static Guid ChooseGroupForNewClient(NpgsqlConnection connection, Guid? groupID, string ouFullPath)
        {
            if (!string.IsNullOrEmpty(ouFullPath))
            {
                Guid? ouGroupID = connection.QueryFirstOrDefault<Guid?>(
                    "SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE lower(\"OUPath\") = lower(@ouFullPath)", new { ouFullPath });
                if (ouGroupID.HasValue)
                {
                    return ouGroupID.Value;
                }
            }
            if (groupID.HasValue && connection.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID)", new { groupID }))
            {
                return groupID.Value;
            }
            return UngroupedClientGroupID;
        }

        /// <summary>
        /// Writes one text column of the client.
        /// </summary>
        private static void UpdateClientColumn(Guid clientID, string column, string value)
        {
            RunAgentSql(connection => connection.Execute(
                "UPDATE \"ClientInfo\" SET \"" + column + "\" = @value WHERE \"x_ID\" = @clientID", new { clientID, value }));
        }

        /// <summary>
        /// The ClientInfo properties that are columns of the ClientInfo table (read once from the schema).
        /// </summary>
        private static List<PropertyInfo> GetClientColumns()
        {
            if (_clientColumns == null)
            {
                HashSet<string> names = RunAgentSql(connection => new HashSet<string>(connection.Query<string>(
                    "SELECT column_name FROM information_schema.columns WHERE table_name = 'ClientInfo' AND table_schema = current_schema()")));
                _clientColumns = typeof(ClientInfo).GetProperties()
                    .Where(p => p.CanRead && p.Name != "x_ID" && names.Contains(p.Name)).ToList();
            }
            return _clientColumns;
        }

        /// <summary>
        /// Runs database work of the agents' calls on a new connection and turns PostgreSQL's "value too long"
        /// and "date/time out of range" errors into the exceptions the web methods report.
        /// </summary>
        private static T RunAgentSql<T>(Func<NpgsqlConnection, T> work)
        {
            try
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    return work(connection);
                }
            }
            catch (PostgresException ex) when (ex.SqlState == "22001")
            {
                throw new SqlExceedColumnSizeException(ex.Message, ex);
            }
            catch (PostgresException ex) when (ex.SqlState == "22007" || ex.SqlState == "22008")
            {
                throw new SqlDateTimeOverflowException(ex.Message, ex);
            }
        }
    }
}
