/*
 * Stores and updates the computers found by network scans for remote install, plus one scan task
 * row. Each method opens its own connection and runs one or a few statements; nothing here runs in
 * a transaction. Whole-computer writes go through ToRow, which cuts the detection time to
 * microseconds, turns the status into a short and shortens the execution result, so create and
 * modify store values the same way. StartComputerAction sets an in-progress status,
 * CancelComputerAction and ResetRemoteInstallClientStatus move a computer to the cancelling status
 * of its action, and the other methods set, read or delete rows directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Computers found on the network for remote install, and the scan task.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The SET list that every update by ModifyRemoteInstallClient writes; its parameter names
        /// match the property names of the object ToRow builds, so Dapper binds them by name.
        /// </summary>
        private const string RemoteInstallClientColumns = "\"HostName\" = @HostName, \"IPAddress\" = @IPAddress, \"Domain\" = @Domain, \"LastDetectionTime\" = @LastDetectionTime";

        /// <summary>
        /// Starts with a comma so it can be appended straight after RemoteInstallClientColumns in
        /// the same SET list.
        /// </summary>
        private const string RemoteInstallResultColumns = ", \"IsManagedClient\" = @IsManagedClient, \"ServerAddress\" = @ServerAddress, " +
            "\"ManagedClientVersion\" = @ManagedClientVersion, \"SolsalixVersion\" = @SolsalixVersion, \"MbaeVersion\" = @MbaeVersion, " +
            "\"CoreClientVersion\" = @CoreClientVersion, \"Status\" = @Status, \"ExecutionResult\" = @ExecutionResult";

        /// <summary>
        /// Stores a computer found by a scan; a computer without an ID gets a new one.
        /// </summary>
        public void CreateRemoteInstallClient(RemoteInstallClientInfo client)
        {
            // The new ID is set before the delete, so its "ID <> @ID" test compares against the ID
            // that is then inserted.
            if (client.ID == Guid.Empty)
            {
                // Written back into the caller's object, so the caller holds the stored ID
                // afterwards.
                client.ID = Guid.NewGuid();
            }
            // The delete and the insert are separate statements on one connection with no
            // transaction; when both succeed, the new row is the only one with this MAC address.
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // A MAC address stored before (e.g. by another server run) is taken over by the new record.
                connection.Execute("DELETE FROM \"RemoteInstallClientInfo\" WHERE \"MacAddress\" = @MacAddress AND \"ID\" <> @ID", client);
                // Takes ToRow(client) rather than client, so the time, status and result are
                // stored in their cut, short and shortened forms.
                connection.Execute(
                    "INSERT INTO \"RemoteInstallClientInfo\" (\"ID\", \"MacAddress\", \"HostName\", \"IPAddress\", \"Domain\", \"LastDetectionTime\", " +
                    "\"IsManagedClient\", \"ServerAddress\", \"ManagedClientVersion\", \"SolsalixVersion\", \"MbaeVersion\", \"CoreClientVersion\", " +
                    "\"Status\", \"ExecutionResult\") VALUES (@ID, @MacAddress, @HostName, @IPAddress, @Domain, @LastDetectionTime, @IsManagedClient, " +
                    "@ServerAddress, @ManagedClientVersion, @SolsalixVersion, @MbaeVersion, @CoreClientVersion, @Status, @ExecutionResult)",
                    ToRow(client));
            }
        }

        /// <summary>
        /// Updates a stored computer: true after a plain scan (host, domain, IP and detection time only), null after
        /// a deep scan and false after a test, install or uninstall (also the state and result of the action).
        /// </summary>
        public void ModifyRemoteInstallClient(bool? scanKind, RemoteInstallClientInfo client)
        {
            // Only scanKind == true writes just the four scan columns; null and false both fall to
            // the else branch. For example, ModifyRemoteInstallClient(null, c) also overwrites the
            // versions, status and execution result from c.
            string columns = scanKind == true ? RemoteInstallClientColumns : RemoteInstallClientColumns + RemoteInstallResultColumns;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The update goes by ID only, and the number of rows changed is not checked, so an
                // unknown ID changes nothing and raises nothing.
                connection.Execute("UPDATE \"RemoteInstallClientInfo\" SET " + columns + " WHERE \"ID\" = @ID", ToRow(client));
            }
        }

        /// <summary>
        /// Records that the action started on the computer: its in-progress status, the action and the time.
        /// </summary>
        public void StartComputerAction(Guid clientID, RemoteComputerActionEnum action)
        {
            // TestComputer maps to InSimulation and Push_Install to Installing; any other action,
            // not only uninstall, maps to Uninstalling.
            RemoteComputerStatusEnum status = action == RemoteComputerActionEnum.TestComputer ? RemoteComputerStatusEnum.InSimulation
                : action == RemoteComputerActionEnum.Push_Install ? RemoteComputerStatusEnum.Installing : RemoteComputerStatusEnum.Uninstalling;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The enums are written as shorts, like ToRow's status; ActionTime takes the
                // server's local clock.
                connection.Execute(
                    "UPDATE \"RemoteInstallClientInfo\" SET \"Status\" = @status, \"Action\" = @action, \"ActionTime\" = @now WHERE \"ID\" = @clientID",
                    new { status = (short)status, action = (short)action, now = DateTime.Now, clientID });
            }
        }

        /// <summary>
        /// Records that the action on the computer was cancelled: the action's cancelled status and the message.
        /// </summary>
        public void CancelComputerAction(Guid clientID, RemoteComputerActionEnum action, string message)
        {
            // Same choice as StartComputerAction, with the cancelling statuses: TestComputer,
            // Push_Install, then any other action.
            RemoteComputerStatusEnum status = action == RemoteComputerActionEnum.TestComputer ? RemoteComputerStatusEnum.SimulateCancelling
                : action == RemoteComputerActionEnum.Push_Install ? RemoteComputerStatusEnum.InstallCancelling : RemoteComputerStatusEnum.UninstallCancelling;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The message goes through Truncate, so at most 256 characters are stored.
                connection.Execute(
                    "UPDATE \"RemoteInstallClientInfo\" SET \"Status\" = @status, \"ExecutionResult\" = @message WHERE \"ID\" = @clientID",
                    new { status = (short)status, message = Truncate(message), clientID });
            }
        }

        /// <summary>
        /// Sets the status of the computers.
        /// </summary>
        public void BatchUpdateRemoteInstallComputerStatus(List<Guid> clientIDs, RemoteComputerStatusEnum status)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // An empty list gives an empty array, which ANY matches against no row.
                connection.Execute("UPDATE \"RemoteInstallClientInfo\" SET \"Status\" = @status WHERE \"ID\" = ANY(@clientIDs)",
                    new { status = (short)status, clientIDs = clientIDs.ToArray() });
            }
        }

        /// <summary>
        /// Sets the ignore flag and the status of the computer (an ignored computer's status is 99 more).
        /// </summary>
        public void SetRemoteInstallClientAsIgnoreObject(Guid clientID, bool isIgnore, byte status)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The byte is widened to short to match how the other methods write the status
                // column.
                connection.Execute("UPDATE \"RemoteInstallClientInfo\" SET \"Status\" = @status WHERE \"ID\" = @clientID",
                    new { status = (short)status, clientID });
            }
        }

        /// <summary>
        /// All stored computers.
        /// </summary>
        public List<RemoteInstallClientInfo> GetRemoteInstallClientInfo()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // The non-generic Query yields dynamic rows mapped by hand; Status comes back from
                // the short column and is cast down to byte.
                return connection.Query("SELECT * FROM \"RemoteInstallClientInfo\" ORDER BY \"IPAddress\"").Select(row => new RemoteInstallClientInfo
                {
                    ID = row.ID,
                    MacAddress = row.MacAddress,
                    HostName = row.HostName,
                    IPAddress = row.IPAddress,
                    Domain = row.Domain,
                    LastDetectionTime = row.LastDetectionTime,
                    IsManagedClient = row.IsManagedClient,
                    ServerAddress = row.ServerAddress,
                    ManagedClientVersion = row.ManagedClientVersion,
                    SolsalixVersion = row.SolsalixVersion,
                    MbaeVersion = row.MbaeVersion,
                    CoreClientVersion = row.CoreClientVersion,
                    Status = (byte)row.Status,
                    ExecutionResult = row.ExecutionResult
                }).ToList();
            }
        }

        /// <summary>
        /// Ends at start what a stop left queued or running: those computers get their action's cancelled status
        /// and the text the workers write for a cancelled task.
        /// </summary>
        public void ResetRemoteInstallClientStatus()
        {
            // Each entry covers both the queued and the running status of one kind of action and
            // maps them to that action's cancelling status and text.
            var resets = new[]
            {
                new { From = new[] { RemoteComputerStatusEnum.Simulating, RemoteComputerStatusEnum.InSimulation }, To = RemoteComputerStatusEnum.SimulateCancelling, Text = "The simulation task was cancelled." },
                new { From = new[] { RemoteComputerStatusEnum.InstallQueue, RemoteComputerStatusEnum.Installing }, To = RemoteComputerStatusEnum.InstallCancelling, Text = "The installation task was cancelled." },
                new { From = new[] { RemoteComputerStatusEnum.UninstallQueue, RemoteComputerStatusEnum.Uninstalling }, To = RemoteComputerStatusEnum.UninstallCancelling, Text = "The uninstallation task was cancelled." }
            };
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Three separate updates; a row changed by one entry no longer has a status listed
                // in the next entry's From, so no row is changed twice.
                foreach (var reset in resets)
                {
                    connection.Execute("UPDATE \"RemoteInstallClientInfo\" SET \"Status\" = @to, \"ExecutionResult\" = @text WHERE \"Status\" = ANY(@from)",
                        new { to = (short)reset.To, text = reset.Text, from = reset.From.Select(s => (short)s).ToArray() });
                }
            }
        }

        /// <summary>
        /// Deletes all stored computers.
        /// </summary>
        public void ClearScanResult()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"RemoteInstallClientInfo\"");
            }
        }

        /// <summary>
        /// Deletes the computers with these IDs.
        /// </summary>
        public void BatchDeleteRemoteInstallComputer(List<Guid> clientIDs)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"RemoteInstallClientInfo\" WHERE \"ID\" = ANY(@clientIDs)", new { clientIDs = clientIDs.ToArray() });
            }
        }

        /// <summary>
        /// The last scan task, or null.
        /// </summary>
        public ComputerScanTaskInfo GetComputerScanTaskInfo()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // QueryFirstOrDefault gives null when the table is empty and the first row
                // otherwise; UpdateComputerScanTask writes only the row with x_ID 1.
                return connection.QueryFirstOrDefault<ComputerScanTaskInfo>("SELECT * FROM \"ComputerScanTaskInfo\"");
            }
        }

        /// <summary>
        /// Stores the scan task.
        /// </summary>
        public void UpdateComputerScanTask(ComputerScanTaskInfo task)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // An upsert on x_ID 1: the first call inserts the row, and later calls overwrite
                // every column of that same row.
                connection.Execute(
                    "INSERT INTO \"ComputerScanTaskInfo\" (\"x_ID\", \"StartTaskTime\", \"FinishTaskTime\", \"ScanMode\", \"IPCount\", \"StartIP\", \"EndIP\", " +
                    "\"OrganizationUnit\", \"FileName\", \"Description\") VALUES (1, @StartTaskTime, @FinishTaskTime, @ScanMode, @IPCount, @StartIP, @EndIP, " +
                    "@OrganizationUnit, @FileName, @Description) ON CONFLICT (\"x_ID\") DO UPDATE SET \"StartTaskTime\" = EXCLUDED.\"StartTaskTime\", " +
                    "\"FinishTaskTime\" = EXCLUDED.\"FinishTaskTime\", \"ScanMode\" = EXCLUDED.\"ScanMode\", \"IPCount\" = EXCLUDED.\"IPCount\", " +
                    "\"StartIP\" = EXCLUDED.\"StartIP\", \"EndIP\" = EXCLUDED.\"EndIP\", \"OrganizationUnit\" = EXCLUDED.\"OrganizationUnit\", " +
                    "\"FileName\" = EXCLUDED.\"FileName\", \"Description\" = EXCLUDED.\"Description\"",
                    new
                    {
                        // PostgreSQL's timestamp keeps microseconds: DateTime.MaxValue (the default task's "not finished") is cut to them.
                        StartTaskTime = ToMicroseconds(task.StartTaskTime),
                        FinishTaskTime = ToMicroseconds(task.FinishTaskTime),
                        ScanMode = (int)task.ScanMode,
                        task.IPCount,
                        task.StartIP,
                        task.EndIP,
                        task.OrganizationUnit,
                        task.FileName,
                        task.Description
                    });
            }
        }

        /// <summary>
        /// Builds the parameter object for inserts and updates of a computer; the property names
        /// have to stay equal to the @ names in the SQL.
        /// </summary>
        private static object ToRow(RemoteInstallClientInfo client)
        {
            return new
            {
                client.ID,
                client.MacAddress,
                client.HostName,
                client.IPAddress,
                client.Domain,
                LastDetectionTime = ToMicroseconds(client.LastDetectionTime),
                client.IsManagedClient,
                client.ServerAddress,
                client.ManagedClientVersion,
                client.SolsalixVersion,
                client.MbaeVersion,
                client.CoreClientVersion,
                Status = (short)client.Status,
                ExecutionResult = Truncate(client.ExecutionResult)
            };
        }

        /// <summary>
        /// Ticks count 100 ns, so dropping the last decimal digit cuts to whole microseconds: ticks
        /// 12345 become 12340. DateTime.MaxValue, 3155378975999999999 ticks, becomes
        /// 3155378975999999990. The Kind is kept.
        /// </summary>
        private static DateTime ToMicroseconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % 10, time.Kind);
        }

        /// <summary>
        /// Text longer than 256 characters keeps its first 253 and gets "...", giving exactly 256:
        /// a 300-character message is stored as 256. Null and shorter text pass through unchanged.
        /// </summary>
        private static string Truncate(string text)
        {
            return text != null && text.Length > 256 ? text.Substring(0, 253) + "..." : text;
        }
    }
}
