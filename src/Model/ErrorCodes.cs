namespace DALRITRO.Server.Model
{
    /// <summary>
    /// Fault numbers sent to agents.
    /// </summary>
    public enum ErrorCode
    {
        ClientNoExists = 1002
    }

    /// <summary>
    /// Fault numbers of the server, and the SQL error number of a failed connection.
    /// </summary>
    public enum ServerErrorCodes
    {
        CanntConnetToDB = -1,
        SessionIDExpired = 1001
    }

    /// <summary>
    /// SQL error numbers that mean the database cannot be reached, and the fault number sent then.
    /// </summary>
    public enum DBErrorCodes
    {
        SQLServer_ServerNotExist = 2,
        SQLServer_AccessDenied = 5,
        SQLServer_NetworkNotAccessible = 53,
        SQLServer_NetworkPathNotFound = 87,
        SQLServerConnectionFailed = 1005
    }

    /// <summary>
    /// Fault numbers of business rules.
    /// </summary>
    public enum BusinessErrorCodes
    {
        ClientGroupNotExists = 100
    }

    /// <summary>
    /// Fault numbers of the remote-install web methods.
    /// </summary>
    public enum MyExceptionCode
    {
        SessionTimedOutError = 1001,
        DBConnectError = 1005,
        ComputerActionAlreadyRunningError = 1006
    }

    /// <summary>
    /// COMException error codes (HRESULTs) that Active Directory calls report.
    /// </summary>
    public enum ADErrorCode
    {
        /// <summary>
        /// 0x8007203A: the server is not operational.
        /// </summary>
        AD_SERVERDOWN = -2147016646,

        /// <summary>
        /// 0x8007052E: unknown user name or bad password.
        /// </summary>
        AD_INVALIDCREDENTIAL = -2147023570
    }
}
