// Stand-in for the CAN adapter, a device that these machines lack. Each CAN frame is one UDP datagram
// on loopback in can-utils' text form ID#DATA, e.g. 201#0001020304050607: frames are sent to port 30001
// and received on port 30000.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RPCCommunication
{
    public class CANAdapter
    {
        UdpClient client;

        public event Action<int, byte[]> FrameReceived;

        public void Open()
        {
            client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30000));
            Task.Run(ReceiveFrames);
        }

        public void Close()
        {
            client.Close();
        }

        public void Send(int cobId, byte[] data)
        {
            byte[] frame = Encoding.ASCII.GetBytes(cobId.ToString("X3") + "#" + Convert.ToHexString(data));
            client.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 30001));
        }

        // Ends when Close disposes the client.
        async Task ReceiveFrames()
        {
            while (true)
            {
                string[] frame = Encoding.ASCII.GetString((await client.ReceiveAsync()).Buffer).Trim().Split('#');
                FrameReceived?.Invoke(Convert.ToInt32(frame[0], 16), Convert.FromHexString(frame[1]));
            }
        }
    }
}
