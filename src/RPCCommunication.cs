/*
 * Routes bytes between a serial port and a CAN adapter, raising one DataReceived event tagged with
 * a channel id: 0x00 for serial chunks and 10 for CAN frames addressed to this node. Incoming CAN
 * frames are filtered by COB-ID 0x200 plus localNodeId, and outgoing CAN data is split into 8-byte
 * frames sent to 0x200 plus the given node. Open and Close skip a port or adapter that has not
 * been added, so the Add methods belong before Open. RPCManager only holds the current
 * ChannelInterface.
 */
using System;
using System.IO.Ports;
using System.Linq;
using SerialPortBLE;

namespace RPCCommunication
{
    public class ChannelEventArgs : EventArgs
    {
        public byte ChannelId { get; set; }
        public byte[] ReceivedData { get; set; }
    }

    /// <summary>
    /// Joins the BLE serial port (channel 0x00) and the CANopen side on the CAN adapter (channel 10).
    /// </summary>
    public class ChannelInterface
    {
        const int RPDO1 = 0x200;
        readonly byte localNodeId;
        SerialPortInterface serialPort;
        CANAdapter canAdapter;

        public event Action<ChannelEventArgs> DataReceived;

        // SendCAN names its target node itself, so targetNodeId is not kept.
        public ChannelInterface(byte localNodeId, byte targetNodeId)
        {
            this.localNodeId = localNodeId;
        }

        public void AddDefaultCANOpenMng()
        {
            canAdapter = new CANAdapter();
            // The adapter raises FrameReceived from its receive task, so DataReceived for channel
            // 10 fires on a thread-pool thread.
            canAdapter.FrameReceived += (cobId, data) =>
            {
                // With localNodeId 125 only COB-ID 0x27D passes; a frame such as 0x27E is dropped.
                if (cobId == RPDO1 + localNodeId)
                    OnDataReceived(10, data);
            };
        }

        public void AddSerialPort(SerialPortInterface port)
        {
            serialPort = port;
            port.DataReceived += SerialPortDataReceived;
        }

        public void RemoveSerialPort(SerialPortInterface port)
        {
            port.DataReceived -= SerialPortDataReceived;
            serialPort = null;
        }

        void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads whatever bytes are buffered, so one write on the far end may arrive as several
            // chunks.
            OnDataReceived(0x00, ((SerialPortInterface)sender).ReadChunk());
        }

        void OnDataReceived(byte channelId, byte[] data)
        {
            DataReceived?.Invoke(new ChannelEventArgs { ChannelId = channelId, ReceivedData = data });
        }

        public void Open()
        {
            serialPort?.Open();
            canAdapter?.Open();
        }

        public void Close()
        {
            serialPort?.Close();
            canAdapter?.Close();
        }

        public void SendCAN(byte nodeId, byte[] data)
        {
            // Ten bytes to node 1 go out as two frames to 0x201: eight bytes, then two.
            for (int i = 0; i < data.Length; i += 8)
                canAdapter.Send(RPDO1 + nodeId, data.Skip(i).Take(8).ToArray());
        }

        public void SendBLE(byte[] data)
        {
            serialPort.WriteChunk(data);
        }
    }

    /// <summary>
    /// Keeps the communicator that the RPC messages go through.
    /// </summary>
    public class RPCManager
    {
        public ChannelInterface Communicator { get; private set; }

        public void SetRPCCommunicator(ChannelInterface communicator)
        {
            Communicator = communicator;
        }

        public void RemoveRPCCommunicator(ChannelInterface communicator)
        {
            // Clears only for the same instance, so removing an older communicator leaves a newer
            // one in place.
            if (Communicator == communicator)
                Communicator = null;
        }
    }
}
