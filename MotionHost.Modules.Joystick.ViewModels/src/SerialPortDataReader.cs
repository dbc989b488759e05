/*
 * Opens a serial port with fixed 8-N-1 settings and no handshake, then parses incoming bytes on
 * the port's receive event into a 16-bit Value. Bytes fill a 7-byte window. A window whose first
 * three bytes match yields a big-endian value, and a mismatch drops the oldest byte so the parser
 * resynchronises. KnobClient writes requests through SerialPort and reads Value from its own timer
 * thread.
 */
using System;
using System.IO.Ports;

namespace MotionHost.Modules.Joystick.ViewModels;

internal class SerialPortDataReader: IDisposable
{
    public readonly SerialPort SerialPort;

    const int ExpectedPacketSize = 7;
    private int _bufferIndex;
    private readonly byte[] _buffer = new byte[7];

    public SerialPortDataReader(string portName, int baudRate)
    {
        SerialPort = new (){ PortName = portName, BaudRate = baudRate, Parity = Parity.None, DataBits = 8, StopBits = StopBits.One, Handshake = Handshake.None };
        // Open failures are caught and printed. The object is still returned, with a closed port,
        // and callers find out on their first read or write.
        try
        {
            SerialPort.DataReceived += SerialPort_DataReceived;
            this.ReceiveCount = 0;
            SerialPort.Open();
        }
        catch(Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    public void ClosePort()
    {
        if (SerialPort.IsOpen)
        {
            this.ReceiveCount = 0;
            SerialPort.Close();
        }
    }

    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            while (SerialPort.BytesToRead > 0)
            {
                byte b = (byte)SerialPort.ReadByte();
                _buffer[_bufferIndex++] = b;
                if (_bufferIndex == ExpectedPacketSize)
                {
                    // Example: the window 01 03 02 12 34 followed by any two bytes gives Value
                    // 0x1234 = 4660. The last two bytes are not checked.
                    if (_buffer[0] == 0x01 && _buffer[1] == 0x03 && _buffer[2] == (ExpectedPacketSize - 5))
                    {
                        byte[] countsBytes = new byte[2];
                        Array.Copy(_buffer, 3, countsBytes, 0, 2);
                        Array.Reverse(countsBytes); // 反转字节顺序
                        Value = BitConverter.ToUInt16(countsBytes, 0);
                        this.ReceiveCount++;
                    }
                    else
                    {
                        // 向前滑动缓冲区
                        Array.Copy(_buffer, 1, _buffer, 0, ExpectedPacketSize - 1);
                        _bufferIndex--;
                    }

                }
                // After a valid frame the index is still 7, so this starts the next window empty.
                if (_bufferIndex >= ExpectedPacketSize)
                {
                    _bufferIndex = 0;
                }

            }
        }
        catch(Exception ex)
        {
            Serilog.Log.Error(ex, "SerialPort_DataReceived");
        }
    }

    public int ReceiveCount { get; set; }

    public ushort Value { get; set; }

    public void Dispose()
    {
        SerialPort.Dispose();
    }
}
