namespace TCPUDP
{
    /// <summary>
    /// Work state of a connection. Connecting is the state a client is in from Connect until
    /// the socket reports Open or Error; ChangeState only applies Open, Close and Error.
    /// </summary>
    internal enum WorkTypeState
    {
        Close,
        Open,
        Error,
        Connecting
    }

    internal enum ModeState
    {
        Client,
        Server,
        ServerClient
    }

    internal enum MyconnType
    {
        TCP,
        UDP,
        UDPmul,
        TCP_IPv6,
        UDP_IPv6,
        UDPmul_IPv6
    }

    internal enum RefreshType
    {
        Create,
        Open,
        Close,
        Error,
        Delete
    }

    /// <summary>
    /// Index into Program.MyShortcutKeys, in the order the tree window tests the keys.
    /// </summary>
    internal enum ShortcutKeyType : byte
    {
        CreateConnKey,
        CreateServerKey,
        StartServerKey,
        StopServerKey,
        DelKey,
        ConnectKey,
        DisConnectKey,
        DisConnectAllKey,
        DelAllKey,
        ExitKey
    }
}
