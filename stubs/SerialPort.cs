// Stands in for System.IO.Ports.SerialPort (the FTDI USB-serial cable to the processor). The only
// port it lists is the processor unit stand-in's, "/dev/tty.usbserial-" + its serial number, while
// the unit is plugged in over USB. Writes go to the unit. Its answers come down the line together:
// a look at BytesToRead lets every answer frame (or raw byte) sent so far arrive, as a fast line
// would between two reads.
using System.Collections.Generic;

namespace System.IO.Ports
{
    public enum Parity
    {
        None = 0
    }

    public class SerialPort : IDisposable
    {
        private readonly Queue<byte> _inBuffer = new Queue<byte>();
        private readonly Queue<byte[]> _onTheLine = new Queue<byte[]>();
        private bool _isOpen;

        public string PortName { get; private set; }
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits)
        {
            PortName = portName;
        }

        public static string[] GetPortNames()
        {
            ProcessorUnit unit = ProcessorUnit.Current;
            if (unit != null && unit.Link == UnitLink.Usb)
            {
                return new[] { unit.UsbPortName };
            }
            return new string[0];
        }

        /// <summary>
        /// True while opened and the unit behind the name is still plugged in over USB.
        /// </summary>
        public bool IsOpen
        {
            get { return _isOpen && Attached() != null; }
        }

        public int BytesToRead
        {
            get
            {
                while (_onTheLine.Count > 0)
                {
                    foreach (byte b in _onTheLine.Dequeue()) _inBuffer.Enqueue(b);
                }
                return _inBuffer.Count;
            }
        }

        /// <summary>
        /// Writes are handed over at once, so nothing ever waits to be sent.
        /// </summary>
        public int BytesToWrite
        {
            get { return 0; }
        }

        public void Open()
        {
            if (_isOpen && Attached() != null)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            if (Attached() == null)
            {
                throw new IOException("No such file or directory: " + PortName);
            }
            _inBuffer.Clear();
            _onTheLine.Clear();
            _isOpen = true;
        }

        public void Close()
        {
            _isOpen = false;
            _inBuffer.Clear();
            _onTheLine.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        public void DiscardInBuffer()
        {
            CheckOpen();
            _inBuffer.Clear();
            _onTheLine.Clear();
        }

        public void DiscardOutBuffer()
        {
            CheckOpen();
        }

        /// <summary>
        /// An empty buffer times out at once instead of blocking for ReadTimeout.
        /// </summary>
        public int ReadByte()
        {
            CheckOpen();
            if (_inBuffer.Count == 0)
            {
                throw new TimeoutException("The operation has timed out.");
            }
            return _inBuffer.Dequeue();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            ProcessorUnit unit = Attached();
            if (unit == null)
            {
                throw new IOException("Device not configured: " + PortName);
            }
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            foreach (byte[] answer in unit.Receive(data))
            {
                _onTheLine.Enqueue(answer);
            }
        }

        private void CheckOpen()
        {
            if (!_isOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
        }

        /// <summary>
        /// The unit this port name belongs to, or null once it is unplugged.
        /// </summary>
        private ProcessorUnit Attached()
        {
            ProcessorUnit unit = ProcessorUnit.Current;
            if (unit != null && unit.Link == UnitLink.Usb && unit.UsbPortName == PortName)
            {
                return unit;
            }
            return null;
        }
    }
}
