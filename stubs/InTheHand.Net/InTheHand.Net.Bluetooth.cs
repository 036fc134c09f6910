// Stand-in for 32feet.NET and for the Bluetooth radio and devices: the sensors are TCP servers on
// this machine, listed by the environment variable STUB_BLUETOOTH_DEVICES (see README.md).
using System;
using System.Linq;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable,
    }

    /// <summary>
    /// The PC holds one radio, in Connectable mode, while the setting lists a device; with no
    /// device listed it has none, as a PC without Bluetooth.
    /// </summary>
    public class BluetoothRadio
    {
        public static BluetoothRadio[] AllRadios
        {
            get { return ListedDevices.Read().Count > 0 ? new BluetoothRadio[] { new BluetoothRadio() } : new BluetoothRadio[0]; }
        }

        public static BluetoothRadio PrimaryRadio
        {
            get { return AllRadios.FirstOrDefault(); }
        }

        public RadioMode Mode
        {
            get { return RadioMode.Connectable; }
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairs with a listed device; any other address fails.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            return ListedDevices.IsListed(device);
        }
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        internal DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    /// <summary>
    /// Runs a discovery on a worker thread: progress with the listed devices at once, completion
    /// after the client's InquiryLength. The events are raised through the SynchronizationContext
    /// of the caller of DiscoverDevicesAsync when it has one.
    /// </summary>
    public class BluetoothComponent : IDisposable
    {
        private readonly BluetoothClient Client;
        private volatile bool IsDisposed = false;

        public BluetoothComponent(BluetoothClient client)
        {
            Client = client;
        }

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(unused =>
            {
                BluetoothDeviceInfo[] devices = ListedDevices.Read().Take(maxDevices).ToArray();
                Raise(context, DiscoverDevicesProgress, devices);
                Thread.Sleep(Client.InquiryLength);
                Raise(context, DiscoverDevicesComplete, devices);
            });
        }

        public void Dispose()
        {
            IsDisposed = true;
        }

        private void Raise(SynchronizationContext context, EventHandler<DiscoverDevicesEventArgs> handler, BluetoothDeviceInfo[] devices)
        {
            SendOrPostCallback raise = unused =>
            {
                if (!IsDisposed && handler != null)
                {
                    handler(this, new DiscoverDevicesEventArgs(devices));
                }
            };
            if (context != null)
            {
                context.Post(raise, null);
            }
            else
            {
                raise(null);
            }
        }
    }
}
