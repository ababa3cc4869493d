using System;

namespace TCPUDP
{
    /// <summary>
    /// Thrown by the tree window when a connection has no node.
    /// </summary>
    class CanNotFindNodeException : Exception
    {
    }
}
