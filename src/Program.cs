/*
 * Bridges two kinds of traffic through a single channel interface built on a 115200-baud serial
 * port. Data arriving on channel 0 is sent with SendCAN to a fixed target node, and data on
 * channel 10 is sent with SendBLE. Main must configure the port before adding it, subscribe the
 * handler, then open the channels and attach the RPC manager. Both forwarding paths share static
 * buffers guarded by one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BLEGateway
{
    public class Program : IDisposable
    {
        static RPCCommunication.ChannelInterface Communicator;
        /// <summary>
        /// Guards incomingBLERPC and outgoingBLERPC so that each copy and its send finish before
        /// another event can overwrite either buffer.
        /// </summary>
        static object BLEGWLock = new object();
        static RPCCommunication.RPCManager RPCManager = new RPCCommunication.RPCManager();
        static SerialPortBLE.SerialPortInterface serialPortBLEGW = new SerialPortBLE.SerialPortInterface();

        static byte[] incomingBLERPC;
        static byte[] outgoingBLERPC;
        /// <summary>
        /// Fixed destination for SendCAN; no command-line argument changes it.
        /// </summary>
        static byte TargetNodeID = 0x01;
        static bool printOutActive = false;
        
        static void ReportProgress(double value)
        {
            // The cast truncates toward zero, so 99.7 prints as 99%.
            Console.WriteLine("Progress: " + (int)value + "%");
        }

        static bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            try
            {
                // FileMode.Create overwrites any existing file; any exception, including a null
                // array, is printed and reported as false.
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught in process: {0}", ex);
                return false;
            }
        }
        static void Main(string[] args)
        {
            byte LocalNode = 0x7D;
            byte COM = 0x0A;

            //Get command line argument input
            try
            {
                // A missing argument throws IndexOutOfRangeException, so the catch resets every
                // value even if earlier ones parsed; an argument that is present but unparsable
                // makes TryParse store 0 or false instead.
                byte.TryParse(args[0], out LocalNode);
                byte.TryParse(args[1], out COM);
                bool.TryParse(args[2], out printOutActive);
            }
            catch
            {
                Console.WriteLine("Please enter all valid argument.");
                Console.WriteLine("Usage: BLEGateway <LocaleNodeId> <COM BLE> <Printout active>");
                Console.WriteLine("Starting with default values.....");
                LocalNode = 0x7D;
                TargetNodeID = 0x01;
                COM = 5;
                printOutActive = false;
            }

            Console.WriteLine("Usage: BLEGateway <LocaleNodeId> " + LocalNode+ " <COM BLE>" + COM.ToString() + " <Printout>" + printOutActive.ToString());
            //Configure the serial port
            serialPortBLEGW.PortName = "COM" + COM;                         //BLE USB dongle
            
            //Add stuff to communicator
            Communicator = new RPCCommunication.ChannelInterface(LocalNode,TargetNodeID);
            // The port name joins the parsed number, so 5 gives COM5; speed, buffer size and debug
            // output are set before AddSerialPort hands the port over.
            serialPortBLEGW.BaudRate = 115200;
            serialPortBLEGW.ReadBufferSize = 1024;
            serialPortBLEGW.SetDebugEnabled(printOutActive);
            Communicator.AddDefaultCANOpenMng();
            Communicator.AddSerialPort(serialPortBLEGW);

            //Link receive events
            Communicator.DataReceived += BLERPC_DataReceived;
            
            //Open channels
            Communicator.Open();
            
            //Associate communicator with RPCManager
            RPCManager.SetRPCCommunicator(Communicator);

            //Timer stuffs
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            Console.WriteLine("\n\n BLE-CAN gateway Connected ... from " + serialPortBLEGW.PortName + " to CAN Node " + LocalNode);
            var timer = new System.Threading.Timer(
                TimerCallback,
                null, 0, 1000);
            Console.WriteLine("\n\nPress any key...");
            // Main blocks here so the process stays up while DataReceived events are forwarded; a
            // key press returns from Main.
            Console.ReadKey();
        }

        /// <summary>
        /// Only channel 0 and channel 10 are forwarded; any other ChannelId is ignored.
        /// </summary>
        static void BLERPC_DataReceived(RPCCommunication.ChannelEventArgs e)
        {
            if (e.ChannelId == 0x00)
            {
                lock (BLEGWLock)
                {
                    incomingBLERPC = e.ReceivedData.ToArray();
                    Communicator.SendCAN(TargetNodeID, incomingBLERPC);
                }
            }
            else if(e.ChannelId == 10)
            {
                lock (BLEGWLock)
                {
                    outgoingBLERPC = e.ReceivedData.ToArray();
                    Communicator.SendBLE(outgoingBLERPC);
                }
            }
        }
        static void TimerCallback(object o)
        {
        }

        public void Dispose()
        {
            // Detaches the communicator from the RPC manager before closing it, then unsubscribes
            // the handler and removes the port.
            RPCManager.RemoveRPCCommunicator(Communicator);
            Communicator.Close();
            Communicator.DataReceived -= BLERPC_DataReceived;
            Communicator.RemoveSerialPort(serialPortBLEGW);
        }
    }
}
