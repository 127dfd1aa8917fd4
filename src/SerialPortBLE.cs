using System;
using System.IO.Ports;

namespace SerialPortBLE
{
    /// <summary>
    /// The serial port of the BLE USB dongle; with debug enabled it prints each chunk it receives and sends.
    /// </summary>
    public class SerialPortInterface : SerialPort
    {
        bool debugEnabled;

        public void SetDebugEnabled(bool enabled)
        {
            debugEnabled = enabled;
        }

        public byte[] ReadChunk()
        {
            byte[] chunk = new byte[BytesToRead];
            Array.Resize(ref chunk, Read(chunk, 0, chunk.Length));
            PrintChunk("RX", chunk);
            return chunk;
        }

        public void WriteChunk(byte[] chunk)
        {
            PrintChunk("TX", chunk);
            Write(chunk, 0, chunk.Length);
        }

        void PrintChunk(string direction, byte[] chunk)
        {
            if (debugEnabled)
                Console.WriteLine(PortName + " " + direction + ": " + BitConverter.ToString(chunk));
        }
    }
}
