/*
 * Per-connection read state: the receive buffer, the accumulated text, the expected length from
 * SOCKLEN, and a Guid that tags the connection's log lines.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace TcpIpManager
{
    public class StateObject
    {
        public int BufferSize { get; set; }

        public Socket WorkSocket;
        public byte[] buffer;
        public StringBuilder sb = new StringBuilder();
        public int ExpectedDataLength = 0;
        public Guid SocketId = Guid.NewGuid();

        public StateObject()
        {
            // BufferSize is 0 at this point, so this constructor always uses 1024.
            if (BufferSize == 0) { BufferSize = 1024; }
            buffer = new byte[BufferSize];
        }

        /// <summary>
        /// The size is used as given; AcceptCallback replaces 0 with 1024 before calling this.
        /// </summary>
        public StateObject(int bufferSize)
        {
            BufferSize = bufferSize;
            buffer = new byte[BufferSize];
        }
    }
}
