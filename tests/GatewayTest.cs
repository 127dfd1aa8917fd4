/*
 * Runs the gateway's Main end to end. socat links a pty named like a COM port to a second pty that
 * the test uses as the dongle side. A UDP socket on port 30001 catches the frames the adapter
 * sends, and frames sent to port 30000 reach the adapter. The second test checks that
 * SerialPortInterface prints nothing when debug is off. Each test kills socat in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BLEGateway.Tests
{
    public class GatewayTest
    {
        [Fact]
        public async Task ForwardsBothWaysUntilDisposed()
        {
            using var dongle = StartDongle("COM10", "ble");
            try
            {
                var output = new StringWriter();
                // Synchronized because Main writes from other threads while the test polls the
                // text.
                Console.SetOut(TextWriter.Synchronized(output));
                // With this timeout a missing frame throws SocketException instead of blocking
                // forever.
                using var can = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30001)) { Client = { ReceiveTimeout = 1000 } };
                var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                var run = Task.Run(() => main.Invoke(null, new object[] { new[] { "125", "10", "true" } }));
                // Stops waiting if Main ends early, so a failed start cannot hang the test.
                while (!output.ToString().Contains("Press any key") && !run.IsCompleted)
                    Thread.Sleep(50);
                Assert.Contains("BLE-CAN gateway Connected ... from COM10 to CAN Node 125", output.ToString());

                // Buffer size 0 sends each write straight to the pty.
                using var ble = new FileStream("ble", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                ble.Write(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
                // The ten bytes arrive as an 8-byte frame and a 2-byte frame, both to COB-ID
                // 0x201.
                Assert.Equal("201#0001020304050607", ReceiveFrame(can));
                Assert.Equal("201#0809", ReceiveFrame(can));

                // 0x27E is 0x200+126, not node 125, and is dropped; 0x27D is forwarded, so only A1
                // B2 reaches the dongle.
                SendFrame(can, "27E#FF");
                SendFrame(can, "27D#A1B2");
                var received = new byte[2];
                ble.ReadExactly(received);
                Assert.Equal(new byte[] { 0xA1, 0xB2 }, received);
                Assert.Contains("COM10 RX: 00-01-02-03-04-05-06-07-08-09", output.ToString());
                Assert.Contains("COM10 TX: A1-B2", output.ToString());

                // After Dispose, a frame must not reach the dongle (the read is still pending
                // after one second), and dongle bytes must yield no frame (Receive times out).
                new Program().Dispose();
                SendFrame(can, "27D#A1B2");
                var read = Task.Run(() => ble.Read(received));
                Assert.NotSame(read, await Task.WhenAny(read, Task.Delay(1000)));
                ble.Write(new byte[] { 1 });
                Assert.Throws<SocketException>(() => ReceiveFrame(can));
            }
            finally
            {
                dongle.Kill();
            }
        }

        [Fact]
        public void PrintsNoChunksWithPrintoutOff()
        {
            using var dongle = StartDongle("COM11", "ble11");
            try
            {
                var output = new StringWriter();
                Console.SetOut(output);
                using var port = new SerialPortBLE.SerialPortInterface { PortName = "COM11" };
                port.SetDebugEnabled(false);
                port.Open();
                port.WriteChunk(new byte[] { 1 });
                Assert.Equal("", output.ToString());
            }
            finally
            {
                dongle.Kill();
            }
        }

        static Process StartDongle(string port, string dongleEnd)
        {
            // Deleting stale links makes the wait below see only this socat's links.
            File.Delete(port);
            File.Delete(dongleEnd);
            var dongle = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={dongleEnd}");
            while (!File.Exists(port) || !File.Exists(dongleEnd))
                Thread.Sleep(50);
            return dongle;
        }

        static string ReceiveFrame(UdpClient can)
        {
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(can.Receive(ref from));
        }

        static void SendFrame(UdpClient can, string frame)
        {
            // frame.Length is the byte count because ASCII uses one byte per character.
            can.Send(Encoding.ASCII.GetBytes(frame), frame.Length, new IPEndPoint(IPAddress.Loopback, 30000));
        }
    }
}
