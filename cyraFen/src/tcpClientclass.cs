/*
 * Reads an STX-to-ETX framed request from a TCP stream into bytesTosign and writes a signature
 * back in the same framing. The status field orders the calls: 0 while reading, 1 once ETX
 * arrives, and sendSigToClient writes only at 2, then sets 3.
 */
using System;
using System.Net.Sockets;
using cyraFen;
using System.Collections.Generic;

namespace cyraFen
{
    public class tcpClientclass
    {
        public List<byte> bytesTosign;
        public string signature;
        public short status;
        public byte stx;
        public byte etx;
        public NetworkStream stream;
        public bool isConnected;
        /// <summary>
        /// Once true it stays true, so bytes before the first STX are dropped and later STX bytes
        /// are kept as data.
        /// </summary>
        bool started;

        public tcpClientclass(TcpClient tcpc)
        {
            this.stream = tcpc.GetStream();
            this.signature = "";
            this.status = 0;
            this.stx = 2;
            this.etx = 3;
            bytesTosign = new List<byte>();

        }

        public void readDataFromStream()
        {
            byte[] bytes = new byte[1024];
            // Each call reads at most 1024 bytes, so a frame split across reads is finished by
            // repeated calls while status stays 0.
            if (status == 0) //not readed
            {
                int bytesToRead = stream.Read(bytes, 0, bytes.Length);
                for (int i = 0; i < bytesToRead; i++)
                {
                    if (!started)
                    {
                        if (bytes[i] == stx)
                            started = true;
                    }
                    else
                    {
                        if (bytes[i] == etx)
                        {
                            status = 1; // data has been read
                            // Any bytes after ETX in this read are discarded.
                            break;
                        }
                        else
                        {
                            bytesTosign.Add(bytes[i]); // add character in bytes to sign
                        }

                    }
                }
            }
        }
        public void sendSigToClient()
        {
            if (status == 2) // signature is ready
            {
                byte[] bytesToSend = System.Text.Encoding.UTF8.GetBytes(signature);
                // Two extra bytes hold the frame markers, so signature "AB" is sent as 2, 'A',
                // 'B', 3.
                byte[] msg = new byte[bytesToSend.Length + 2];
                msg[0] = stx;
                bytesToSend.CopyTo(msg, 1);
                msg[msg.Length - 1] = etx;
                stream.Write(msg, 0, msg.Length);
                stream.Flush();
                status = 3;
            }
        }

    }
}
