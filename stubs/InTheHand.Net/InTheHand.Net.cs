// Stand-in for 32feet.NET and for the Bluetooth radio and devices: the sensors are TCP servers on
// this machine, listed by the environment variable STUB_BLUETOOTH_DEVICES (see README.md).
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    /// <summary>
    /// A device address. A listed device's address is its port, and addresses compare by value.
    /// </summary>
    public class BluetoothAddress
    {
        internal readonly long Value;

        internal BluetoothAddress(long value)
        {
            Value = value;
        }

        public static bool operator ==(BluetoothAddress left, BluetoothAddress right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(BluetoothAddress left, BluetoothAddress right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object other)
        {
            BluetoothAddress address = other as BluetoothAddress;
            return address is object && address.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString("X12");
        }
    }

    /// <summary>
    /// A service on a device.
    /// </summary>
    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }

        public override string ToString()
        {
            return Address + ":" + Service;
        }
    }

    /// <summary>
    /// The devices of STUB_BLUETOOTH_DEVICES, "Name=port" pairs separated by commas, for example
    /// "Sensor1=9001,Sensor2=9002". Each is reached at 127.0.0.1 on its port.
    /// </summary>
    internal static class ListedDevices
    {
        internal static List<BluetoothDeviceInfo> Read()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            string setting = Environment.GetEnvironmentVariable("STUB_BLUETOOTH_DEVICES") ?? string.Empty;
            foreach (string pair in setting.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                int port;
                if (parts.Length == 2 && parts[0].Trim().Length > 0 && int.TryParse(parts[1], out port) && port > 0 && port <= 65535)
                {
                    devices.Add(new BluetoothDeviceInfo(parts[0].Trim(), new BluetoothAddress(port)));
                }
            }
            return devices;
        }

        internal static bool IsListed(BluetoothAddress address)
        {
            return Read().Exists(device => device.DeviceAddress == address);
        }
    }
}
