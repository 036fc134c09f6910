// Stand-in for 32feet.NET and for the Bluetooth radio and devices: the sensors are TCP servers on
// this machine, listed by the environment variable STUB_BLUETOOTH_DEVICES (see README.md).
using System;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// A listed device: one serial port service, reached at 127.0.0.1 on the port that is its
    /// address.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        /// <summary>
        /// The Serial Port Profile's service class.
        /// </summary>
        private static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        internal BluetoothDeviceInfo(string name, BluetoothAddress address)
        {
            DeviceName = name;
            DeviceAddress = address;
        }

        public string DeviceName { get; private set; }
        public BluetoothAddress DeviceAddress { get; private set; }

        /// <summary>
        /// The listed devices name no class; 0 is the major class Miscellaneous.
        /// </summary>
        public int ClassOfDevice
        {
            get { return 0; }
        }

        public Guid[] InstalledServices
        {
            get { return new Guid[] { SerialPort }; }
        }
    }

    /// <summary>
    /// A connection to one listed device, carried by TCP.
    /// </summary>
    public class BluetoothClient
    {
        private TcpClient TcpClient = null;

        public TimeSpan InquiryLength { get; set; }

        public bool Connected
        {
            get { return TcpClient != null && TcpClient.Connected; }
        }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (!ListedDevices.IsListed(remoteEP.Address))
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }
            TcpClient = new TcpClient();
            TcpClient.Connect(IPAddress.Loopback, (int)remoteEP.Address.Value);
        }

        public NetworkStream GetStream()
        {
            return TcpClient.GetStream();
        }

        public void Close()
        {
            if (TcpClient != null)
            {
                TcpClient.Close();
            }
        }
    }
}
