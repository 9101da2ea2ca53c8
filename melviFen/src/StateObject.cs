using System.Net.Sockets;
using System.Text;

namespace melviFen
{
    // Receive state of newEsdFuncs.Receive / ReceiveCallback: one read of the ESD's reply.
    public class StateObject
    {
        public Socket workSocket = null;
        /// <summary>
        /// buffer takes at most BufferSize (2048) bytes per read; sb collects the text.
        /// </summary>
        public const int BufferSize = 2048;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }
}
