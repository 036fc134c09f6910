/*
 * Drives Bluetooth discovery and per-device connections through the InTheHand library for a caller
 * that polls it. EnableBluetooth starts an asynchronous search whose handlers only record new
 * device infos and queue them. ProcessSession, called repeatedly, turns queued infos into
 * HubBluetoothDevice objects, recomputes the pairing and connection flags and restarts discovery
 * after a countdown. Devices move through name lists: VirtualPair and PhysicalPair mark them,
 * Connect needs a physically paired name and adds the device to the selection, and the read, write
 * and buffer calls reach only selected devices.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace CharacterHub
{
	public class HubBluetoothManager
	{
        /// <summary>
        /// Both are null while Bluetooth is off or disabled, and many public calls return early in
        /// that case.
        /// </summary>
        protected BluetoothClient					Client = null;
        protected BluetoothComponent				Component = null;

        protected DateTime							ConnectionStart = DateTime.Now;
        protected DateTime							ConnectionStop = DateTime.Now;

		/// <summary>
		/// Devices that connected through Connect and were not later disconnected or dropped as
		/// moldy; the read, write and buffer calls look devices up only here.
		/// </summary>
		protected List<HubBluetoothDevice> SelectedHubDevices = new List<HubBluetoothDevice>();
        protected List<HubBluetoothDevice>			HubDevices = new List<HubBluetoothDevice>();
        /// <summary>
        /// Every distinct name-and-address pair reported by discovery; its count is the total shown
        /// in GetBluetoothError's summary.
        /// </summary>
        protected List<BluetoothDeviceInfo>			AllDeviceInfos = new List<BluetoothDeviceInfo>();
        /// <summary>
        /// Infos found by the discovery handlers and not yet turned into HubBluetoothDevice
        /// objects; HandleUnknownDevices drains this queue.
        /// </summary>
        protected Queue<BluetoothDeviceInfo>		UnknownDeviceInfos = new Queue<BluetoothDeviceInfo>();

        /// <summary>
        /// Number of ProcessSession calls to wait before restarting discovery; it is set to 30 each
        /// time a search completes.
        /// </summary>
        protected int								DiscoverDevicesDelay = 0;
        protected bool								IsDiscoveringDevices = false;

        protected DateTime							TalkStop = DateTime.MinValue;

        protected bool								HasPairedDevice = false;
        protected bool								DevicesArePairing = false;
        protected bool								DevicesAreConnecting = false;
        protected bool								AllDevicesPhysicalPaired = false;
        protected bool								AllDevicesConnected = false;

        protected bool								IncludeRememberedDevices = false;
        protected bool								IncludeDiscoverableDevices = false;

        protected string							WarningMessage = String.Empty;

        public ReadOnlyCollection<HubBluetoothDevice> AvailableDevices					{ get { return HubDevices.AsReadOnly(); } }
		public ReadOnlyCollection<HubBluetoothDevice> AvailableSelectedDevices			{ get { return SelectedHubDevices.AsReadOnly(); } }

		/// <summary>
		/// Names move from virtual paired to physical paired to selected; GetHubBluetoothDevice
		/// accepts only physically paired names and GetSelectHubBluetoothDevice only selected ones.
		/// </summary>
		public List<string> VirtualPairedDeviceNames = new List<string>();
		public List<string> PhysicalPairedDeviceNames = new List<string>();
		public List<string> SelectedDeviceNames = new List<string>();

		public MainWindow MainWindow;

        public bool HasStartedInitialization { get; set; }
		public bool IsInitializing			{ get; set; }
		public bool IsInitialized			{ get; set; }
		public bool IsWarning				{ get; set; }

        public void Initialize()
		{
			ConnectionStart = DateTime.Now;
			// Reset keeps the client but not its discovery, so a start after a reset drops it
			// first.
			if (! HasStartedInitialization) { DisableBluetooth(); }
			EnableBluetooth();
		}

		public void EnableBluetooth()
		{
			// Calling this twice is harmless; an existing client means discovery is already set
			// up, since Initialize drops a client that Reset has left behind.
			if (Client != null) { return; }
			if (! IsBluetoothRadioOn()) { return; }
			WriteToOutput("ENABLE BLUETOOTH");
            Client = new BluetoothClient();
            Component = new BluetoothComponent(Client);
            // Each inquiry runs for four seconds.
            Client.InquiryLength = TimeSpan.FromSeconds(4.0);
			WriteToOutput("BLUETOOTH START TIMESTAMP");
            Component.DiscoverDevicesProgress += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverDevicesProgress);
            Component.DiscoverDevicesComplete += new EventHandler<DiscoverDevicesEventArgs>(component_DiscoverDevicesComplete);
            // Discovery runs asynchronously for up to 128 devices; results arrive through the two
            // handlers, which only record infos for ProcessSession to pick up.
            Component.DiscoverDevicesAsync(128, true, IncludeRememberedDevices, false, false, Client);
            IsDiscoveringDevices = true;
            HasPairedDevice = false;
            HasStartedInitialization = true;
            IsInitializing = true;
        }

        public void DisableBluetooth()
		{
			if (Client == null) { return; }
			WriteToOutput("DISABLE BLUETOOTH");
            // Reset runs before the component and client are released, shutting down each device
            // and clearing every list.
            Reset();
            Component.Dispose();
			Client.Close();
            Component = null;
            Client = null;
            IsDiscoveringDevices = false;
        }

        public bool IsBluetoothRadioOn()
		{
			// False when there is no radio, no primary radio, or the primary radio is neither
			// connectable nor discoverable.
			if (BluetoothRadio.AllRadios.Length == 0) { return false; }
			if (BluetoothRadio.PrimaryRadio == null) { return false; }
			return BluetoothRadio.PrimaryRadio.Mode == RadioMode.Connectable || BluetoothRadio.PrimaryRadio.Mode == RadioMode.Discoverable;
        }

        public string GetRetryStatus()
        {
			// Checked in order of progress, so a connected session reads Connected even while
			// other flags are still set.
			if (AllDevicesConnected) { return "Connected"; }
			if (DevicesAreConnecting) { return "Connecting"; }
			if (DevicesArePairing) { return "Pairing"; }
			if (!IsDiscoveringDevices) { return "Waiting"; }
			return "Discovering";
        }

        public string GetBluetoothError()
        {
			string message = String.Empty;
			// The first device with an error wins. A warning is reported only when no device has
			// an error, and because that loop does not stop, the last warning found is the one
			// shown.
			foreach(HubBluetoothDevice device in AvailableSelectedDevices)
			{
				if (device.IsError)
				{
					message = "Device " + device.DeviceInfo.DeviceName + " error (" + device.GetErrorMessage() + ").";
					break;
				}
			}
			if (message.Length == 0)
			{
				foreach(HubBluetoothDevice device in AvailableSelectedDevices)
				{
					if (device.IsWarning)
					{
						message = "Device " + device.DeviceInfo.DeviceName + " warning (" + device.GetWarningMessage() + ").";
					}
				}
			}
			// For example, 2 selected devices out of 5 discovered infos gives "Connected 2 of 5
			// devices.".
			string resultMessage = "Connected " + AvailableSelectedDevices.Count + " of " + AllDeviceInfos.Count + " devices.";
			if (message.Length > 0)
			{
				return resultMessage + "  " + message;
			}
			return resultMessage;
        }

        public bool CanReset()
        {
			// Only a fully connected session may be reset, which StopSession relies on.
			return AllDevicesConnected;
        }

        public void Reset()
        {
			foreach(HubBluetoothDevice device in HubDevices)
			{
				device.Shutdown();
			}
			SelectedHubDevices.Clear();
			HubDevices.Clear();
            AllDeviceInfos.Clear();
            UnknownDeviceInfos.Clear();
			VirtualPairedDeviceNames.Clear();
			PhysicalPairedDeviceNames.Clear();
			SelectedDeviceNames.Clear();
			HasStartedInitialization = false;
			IsInitializing = false;
			IsInitialized = false;
        }

        public void StartSession()
        {
			Initialize();
        }

        public void StopSession()
        {
			if (Client == null) { return; }
            // A session that is not fully connected is left running.
            if (CanReset()) { Reset(); }
        }

        public void ProcessSession()
        {
			if (Client == null) { return; }
            WriteToOutput("Process Session");
            // The previous flag values are kept so that transitions are logged only when they
            // change.
            bool hasAllDevicesPhysicalBeenPaired = AllDevicesPhysicalPaired;
            bool hasAllDevicesBeenConnected = AllDevicesConnected;
			// Starts true only when the selected count equals the physical-paired name count and
			// is non-zero. The loop below then clears it for any selected device lacking
			// HasPhysicalPaired, and clears the connected flag for any lacking HasConnected. For
			// example, 2 selected devices with 2 names, both paired but one not connected, gives
			// paired true and connected false.
			AllDevicesPhysicalPaired = SelectedHubDevices.Count == PhysicalPairedDeviceNames.Count && PhysicalPairedDeviceNames.Count > 0;
			AllDevicesConnected = AllDevicesPhysicalPaired;
			DevicesArePairing = VirtualPairedDeviceNames.Count > 0;
			DevicesAreConnecting = (SelectedHubDevices.Count > 0);
			if (SelectedHubDevices.Count > 0)
			{
				SelectedHubDevices.ForEach(device => { AllDevicesPhysicalPaired = AllDevicesPhysicalPaired && device.HasPhysicalPaired; AllDevicesConnected = AllDevicesConnected && device.HasConnected; });
				// Runs after the flags are final, so every selected device receives the same
				// all-connected value.
				SelectedHubDevices.ForEach(device => { device.SessionUpdate(AllDevicesConnected); });
			}
			if (hasAllDevicesPhysicalBeenPaired != AllDevicesPhysicalPaired) { if (AllDevicesPhysicalPaired) { WriteToOutput("---------------- ALL DEVICES PHYSICAL PAIRED"); } else { WriteToOutput("---------------- NOT ALL DEVICES PHYSICAL PAIRED"); } }
			if (hasAllDevicesBeenConnected != AllDevicesConnected) { if (AllDevicesConnected) { WriteToOutput("---------------- ALL DEVICES CONNECTED"); } else { WriteToOutput("---------------- NOT ALL DEVICES CONNECTED"); } }
			// Discovery restarts only when idle and pairing is incomplete. With the delay at 30
			// from the last completion, 30 calls count it down and the 31st restarts the search.
			if (! IsDiscoveringDevices && ! AllDevicesPhysicalPaired)
			{
                if (DiscoverDevicesDelay <= 0)
                {
                    WriteToOutput("Retrying Device Discovery...");
                    // This retry passes IncludeDiscoverableDevices where the first search passed
                    // false.
                    Component.DiscoverDevicesAsync(128, true, IncludeRememberedDevices, false, IncludeDiscoverableDevices, Client);
                    IsDiscoveringDevices = true;
				}
				else
				{
					DiscoverDevicesDelay -= 1;
				}
			}
			else if (! IsDiscoveringDevices && AllDevicesPhysicalPaired)
			{
				HasPairedDevice = true;
			}
            // Runs on every call, even during discovery, so devices reported so far become usable.
            HandleUnknownDevices();
        }

        public void ProcessConnectionSession()
        {
			SelectedHubDevices.ForEach(device => device.SessionConnectionUpdate());
        }

        public bool VirtualPair(string deviceName)
        {
			if (Client == null) { return false; }
			// Matching is by exact device name, so devices sharing a name resolve to the first one
			// in the list.
			HubBluetoothDevice device = HubDevices.Find(dev => { return dev.DeviceInfo.DeviceName.Equals(deviceName); });
			if (device == null) { return false; }
			if (! VirtualPairedDeviceNames.Contains(deviceName)) { VirtualPairedDeviceNames.Add(deviceName); }
			device.Touch();
			return true;
        }

        public bool PhysicalPair(string deviceName)
        {
			if (Client == null) { return false; }
			HubBluetoothDevice device = HubDevices.Find(dev => { return dev.DeviceInfo.DeviceName.Equals(deviceName); });
			if (device == null) { return false; }
			if (! VirtualPairedDeviceNames.Contains(deviceName)) { VirtualPairedDeviceNames.Add(deviceName); }
			if (! PhysicalPairedDeviceNames.Contains(deviceName)) { PhysicalPairedDeviceNames.Add(deviceName); }
			device.Touch();
			// The names stay recorded whatever the device reports; the result is the device's own
			// answer.
			return device.IsPhysicalPaired(true);
        }

        public bool EjectPairedDevices()
        {
			if (Client == null) { return false; }
			// Refuses while any known device is connected, leaving every list untouched.
			foreach(HubBluetoothDevice device in HubDevices)
			{
				if (device.HasConnected) { return false; }
			}
			// Only the paired name lists are cleared; the selection lists remain.
			foreach(HubBluetoothDevice device in HubDevices)
			{
				string name = device.DeviceInfo.DeviceName;
				if (VirtualPairedDeviceNames.Contains(name)) { VirtualPairedDeviceNames.Remove(name); }
				if (PhysicalPairedDeviceNames.Contains(name)) { PhysicalPairedDeviceNames.Remove(name); }
			}
			return true;
        }

        public void CheckForMoldyDevices()
        {
			if (VirtualPairedDeviceNames.Count > 0)
			{
				// Iterates a copy because HandleMoldyDevice may remove names from this same list,
				// which would break a live foreach.
				foreach (string deviceName in VirtualPairedDeviceNames.ToArray())
				{
					HandleMoldyDevice(deviceName);
				}
			}
        }

        public void HandleMoldyDevice(string deviceName)
        {
			HubBluetoothDevice device = HubDevices.Find(dev => { return dev.DeviceInfo.DeviceName.Equals(deviceName); });
			if (device == null) { return; }
			if (! device.IsMoldy()) { return; }
			// A moldy device is kept while it is connected or still trying to connect. Otherwise
			// it is removed from all four lists but stays in HubDevices, so it can be paired
			// again.
			if (! device.HasConnected && ! device.IsActiveAttemptToConnect())
			{
				if (VirtualPairedDeviceNames.Contains(deviceName)) { VirtualPairedDeviceNames.Remove(deviceName); }
				if (PhysicalPairedDeviceNames.Contains(deviceName)) { PhysicalPairedDeviceNames.Remove(deviceName); }
				if (SelectedDeviceNames.Contains(deviceName)) { SelectedDeviceNames.Remove(deviceName); }
				if (SelectedHubDevices.Contains(device)) { SelectedHubDevices.Remove(device); }
			}
        }

        public bool Connect(string deviceName, int port)
        {
            WriteToOutput("Connect " + deviceName + " port " + port);
			if (Client == null) { return false; }
			HubBluetoothDevice device = GetHubBluetoothDevice(deviceName);
            if (device != null)
            {
        		// A device that is found clears any earlier warning, even if its connect then
        		// fails.
        		ClearWarning();
                device.BluetoothPort = port;
                bool success = device.Connect();
				if (success)
				{
					WriteToOutput("Connected " + deviceName + " successfully");
					if (!SelectedDeviceNames.Contains(deviceName)) { SelectedDeviceNames.Add(deviceName); }
					if (!SelectedHubDevices.Contains(device)) { SelectedHubDevices.Add(device); }
				}
				else
				{
					WriteToOutput("Failed to connect " + deviceName);
				}
           		return success;
            }
            // Reached when the name is not physically paired or not a known device; the warning
            // lists the selected names for comparison.
            string message = "Can't find device " + deviceName + " in " + SelectedDeviceNames.Count + " names.";
            foreach(string name in SelectedDeviceNames)
            {
                message += "  " + name + " <> " + deviceName + ".";
            }
   			SetWarning(message);
            return false;
        }

        public bool Disconnect(string deviceName)
        {
            WriteToOutput("Hub Disconnect " + deviceName);
			if (Client == null) { return false; }
			HubBluetoothDevice device = GetHubBluetoothDevice(deviceName);
            if (device != null)
            {
                // The selection is dropped only when the device reports a successful disconnect.
                if (device.Disconnect())
                {
					WriteToOutput("Disconnected " + deviceName + " successfully");
					if (SelectedDeviceNames.Contains(deviceName)) { SelectedDeviceNames.Remove(deviceName); }
					if (SelectedHubDevices.Contains(device)) { SelectedHubDevices.Remove(device); }
					return true;
                }
				WriteToOutput("Failed to disconnect " + deviceName);
            }
			return false;
        }

        public bool CloseDevice(string deviceName)
        {
			return Disconnect(deviceName);
        }

        public bool SetDeviceBufferSize(string deviceName, int size)
        {
			if (Client == null) { return false; }
			// Only selected devices, those that connected through Connect, are reachable here and
			// in the read and write calls below.
			HubBluetoothDevice device = GetSelectHubBluetoothDevice(deviceName);
            if (device != null)
            {
                device.SetBufferSize(size);
                return true;
            }
			return false;
        }

        public int GetDeviceBytesAvailable(string deviceName)
        {
			if (Client == null) { return 0; }
			HubBluetoothDevice device = GetSelectHubBluetoothDevice(deviceName);
            if (device != null)
            {
				int available = device.GetAvailableBytes();
                WriteToOutput("DeviceBytesAvail " + device.DeviceInfo.DeviceName + " of " + available + " bytes");
				return available;
            }
			return 0;
        }

        public byte[] ReadDeviceBytes(string deviceName, int amount)
        {
			if (Client == null) { return null; }
			HubBluetoothDevice device = GetSelectHubBluetoothDevice(deviceName);
            if (device != null)
            {
				return device.ReadBytes(amount);
            }
			return null;
        }

        public void WriteDeviceBytes(string deviceName, byte[] data)
        {
			if (Client == null) { return; }
			HubBluetoothDevice device = GetSelectHubBluetoothDevice(deviceName);
            if (device != null)
            {
				device.WriteBytes(data);
            }
        }

        public void DumpInfo()
        {
			// The timing line appears only after a search has completed, and it measures from
			// Initialize to the latest completion.
			if (IsInitialized) { WriteToOutput("Bluetooth Device Info : Time to acquire devices = " + (ConnectionStop - ConnectionStart).TotalSeconds.ToString("0.00") + " seconds"); }
			HubDevices.ForEach(device => { if (device.HasConnected) { WriteToOutput("Connected device " + device.DeviceInfo.DeviceName + " at " + device.DeviceInfo.DeviceAddress + " of type " + device.DeviceInfo.ClassOfDevice); } });
			SelectedHubDevices.ForEach(device => { if (device.HasConnected) { WriteToOutput("Selected Connected device " + device.DeviceInfo.DeviceName + " at " + device.DeviceInfo.DeviceAddress + " of type " + device.DeviceInfo.ClassOfDevice); } });
			HubDevices.ForEach(device => { if (! device.HasConnected) { WriteToOutput("Unconnected device " + device.DeviceInfo.DeviceName + " at " + device.DeviceInfo.DeviceAddress + " of type " + device.DeviceInfo.ClassOfDevice); } });
			SelectedHubDevices.ForEach(device => { if (! device.HasConnected) { WriteToOutput("Selected Unconnected device " + device.DeviceInfo.DeviceName + " at " + device.DeviceInfo.DeviceAddress + " of type " + device.DeviceInfo.ClassOfDevice); } });
        }

        public void SetWarning(string name)
        {
            // The first warning is kept until ClearWarning runs.
            if (IsWarning) { return; }
            WarningMessage = name;
            IsWarning = true;
        }

        public void ClearWarning()
        {
            WarningMessage = String.Empty;
            IsWarning = false;
        }

		public void WriteToOutput(string message)
		{
            MainWindow.WriteToOutput(message);
		}

		public void WriteToOutputQueue(string message)
		{
            MainWindow.WriteToOutputQueue(message);
		}

		public void WriteToOutputExceptionQueue(string message)
		{
            MainWindow.WriteToOutputExceptionQueue(message);
		}

        protected void HandleUnknownDevices()
        {
            while (UnknownDeviceInfos.Count > 0)
            {
                BluetoothDeviceInfo deviceInfo = UnknownDeviceInfos.Dequeue();
                // Deduplicates by name only, whereas the discovery handlers deduplicate by name
                // and address, so a later device with an existing name is dropped here.
                if (! HubDevices.Exists(device => device.DeviceInfo.DeviceName.Equals(deviceInfo.DeviceName)))
                {
					HubBluetoothDevice device = new HubBluetoothDevice() { Manager = this, DeviceInfo = deviceInfo };
					if (! HubDevices.Contains(device)) { HubDevices.Add(device); }
				}
            }
        }

		protected HubBluetoothDevice GetHubBluetoothDevice(string deviceName)
		{
			if (PhysicalPairedDeviceNames.Contains(deviceName)) { return HubDevices.Find(dev => { return dev.DeviceInfo.DeviceName.Equals(deviceName); }); }
			return null;
		}

        protected HubBluetoothDevice GetSelectHubBluetoothDevice(string deviceName)
		{
			if (SelectedDeviceNames.Contains(deviceName)) { return SelectedHubDevices.Find(dev => { return dev.DeviceInfo.DeviceName.Equals(deviceName); }); }
			return null;
        }

        private void component_DiscoverDevicesProgress(object sender, DiscoverDevicesEventArgs e)
        {
			WriteToOutput("Searching...  found " + e.Devices.Length + " devices");
			if (e.Devices.Length > 0)
			{
				foreach (BluetoothDeviceInfo info in e.Devices)
				{
					// Only name-and-address pairs not seen before are recorded, both in the list
					// and in the queue for ProcessSession.
					if (! AllDeviceInfos.Exists(searchInfo => searchInfo.DeviceName.Equals(info.DeviceName) && searchInfo.DeviceAddress == info.DeviceAddress))
					{
						AllDeviceInfos.Add(info);
						UnknownDeviceInfos.Enqueue(info);
						WriteToOutput("Found device " + info.DeviceName);
					}
				}
			}
        }

        private void component_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {
			WriteToOutput("Completed search and found " + e.Devices.Length + " remaining devices");
			if (e.Devices.Length > 0)
			{
				foreach (BluetoothDeviceInfo info in e.Devices)
				{
					if (! AllDeviceInfos.Exists(searchInfo => searchInfo.DeviceName.Equals(info.DeviceName) && searchInfo.DeviceAddress == info.DeviceAddress))
					{
						AllDeviceInfos.Add(info);
						UnknownDeviceInfos.Enqueue(info);
					}
				}
			}
            // Completion ends initialization, arms the 30-call retry countdown and records the
            // stop time that DumpInfo reports.
            IsInitializing = false;
            IsInitialized = true;
            DiscoverDevicesDelay = 30;
            IsDiscoveringDevices = false;
            ConnectionStop = DateTime.Now;
            DumpInfo();
        }
    }
}
