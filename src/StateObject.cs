using System.Net.Sockets;

namespace TCPUDP
{
    /// <summary>
    /// State handed through one asynchronous receive or send: the socket and its buffer.
    /// </summary>
    class StateObject
    {
        private Socket workSocket;
        private readonly int buffer_Size = 1024;
        private byte[] revData;

        internal StateObject()
        {
            revData = new byte[buffer_Size];
        }

        internal Socket WorkSocket
        {
            get { return workSocket; }
            set { workSocket = value; }
        }

        internal int Buffer_Size
        {
            get { return buffer_Size; }
        }

        internal byte[] RevData
        {
            get { return revData; }
        }
    }
}
