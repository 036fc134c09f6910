/*
 * Wraps one Bluetooth device for a hub manager and takes it through pairing, connecting, opening a
 * stream and exchanging bytes. Each step is polled by repeated calls rather than awaited. Pairing
 * and connecting run on background tasks, and later calls to IsPhysicalPaired and Connect collect
 * their results. SessionUpdate then opens the stream, and SessionConnectionUpdate moves data on
 * each call. A background thread puts available bytes into packets on a concurrent queue, and
 * TalkToDevice drains them into ReadData and sends whatever WriteBytes queued. Errors close the
 * read thread, and two seconds later SessionUpdate resets the device through AttemptRebootDevice
 * so the sequence can start again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace CharacterHub
{
    /// <summary>
    /// Manager and DeviceInfo must be set before use, since nearly every method logs through
    /// Manager and reads DeviceInfo.DeviceName.
    /// </summary>
    public class HubBluetoothDevice
    {
        /// <summary>
        /// Hand-off from the read thread to the caller of TalkToDevice: the thread only enqueues
        /// and HandleThreadBasedRead dequeues. Disconnect replaces it with a new empty queue.
        /// </summary>
        protected ConcurrentQueue<HubDataPacket> DataPacketQueue = new ConcurrentQueue<HubDataPacket>();

        /// <summary>
        /// Capped at 256 by SetBufferSize. The read thread takes at most this many bytes per
        /// packet.
        /// </summary>
        protected int StreamReadAmount = 8;
        protected int BufferedReadAmount = 4096;

        /// <summary>
        /// Bytes received from the device and not yet taken by ReadBytes, in arrival order;
        /// HandleThreadBasedRead fills it from dequeued packets.
        /// </summary>
        protected List<byte> ReadData = new List<byte>();
        /// <summary>
        /// Bytes queued by WriteBytes; the next TalkToDevice sends them all in one write and then
        /// clears the list.
        /// </summary>
        protected List<byte> WriteData = new List<byte>();

        protected DateTime PairDateTime = DateTime.MinValue;
        /// <summary>
        /// Time of the last SetError. SessionUpdate waits two seconds from it before resetting, and
        /// AttemptRebootDevice moves it forward to delay the next try.
        /// </summary>
        protected DateTime ErrorDateTime = DateTime.MinValue;

        protected string ErrorMessage = String.Empty;
        protected string WarningMessage = String.Empty;
        private const string PairID = "";

        /// <summary>
        /// Background pairing task; IsPhysicalPaired starts it on one call and takes its result on
        /// a later call, once it has completed.
        /// </summary>
        protected Task<bool> PhysicalPairTask = null;
        /// <summary>
        /// Background reader started by HandleThreadBasedRead, which starts a new one whenever this
        /// thread is no longer alive.
        /// </summary>
        protected Thread ReadStreamThread = null;
        /// <summary>
        /// Background connect task; it stays non-null from the moment AttemptConnection starts it
        /// until a later call sees it completed.
        /// </summary>
        protected Task ConnectTask = null;

        protected BluetoothEndPoint EndPoint = null;
        protected BluetoothClient Client = null;
        protected NetworkStream NetworkStream = null;

        /// <summary>
        /// Expected length of one device frame: it starts with 0x24, its last byte (index 22) is
        /// 0x0A, and the next frame's 0x24 follows directly.
        /// </summary>
        protected static int BluetoothFrameSize = 23;
        /// <summary>
        /// Frame being collected by the checker in HandleThreadBasedRead; it is used only to log
        /// valid and lost frames and does not filter ReadData.
        /// </summary>
        protected byte[] BluetoothFrameData = new byte[BluetoothFrameSize];
        protected int BluetoothFrameIndex = 0;
        /// <summary>
        /// The checker starts by searching for a 0x24 start byte, and ClearBluetoothValidation
        /// returns it to this state.
        /// </summary>
        protected BluetoothFrameValidationStateEnum BluetoothFrameValidationState = BluetoothFrameValidationStateEnum.FindB0;

        /// <summary>
        /// Formats the first count bytes as uppercase two-digit hex separated by single spaces. For
        /// {0x24, 0x0A} with count 2 it yields "24 0A", and count 0 gives an empty string. count
        /// must not exceed bytes.Length.
        /// </summary>
        public static string DataToHexString(byte[] bytes, int count)
        {
            string accumulator = string.Empty;
            for (int xx = 0; xx < count; ++xx)
            {
                if (accumulator.Length > 0)
                {
                    accumulator += " ";
                }
                accumulator += bytes[xx].ToString("X2");
            }
            return accumulator;
        }

        /// <summary>
        /// Number of bytes waiting in ReadData, which is the most ReadBytes can return in one call.
        /// </summary>
        public int AmountStreamed { get { return ReadData.Count; } }

        /// <summary>
        /// Counts the bytes drained from the read queue and the bytes handed out by ReadBytes;
        /// Disconnect and AttemptRebootDevice reset both to zero.
        /// </summary>
        public int TotalStreamedBluetoothBytes { get; protected set; }
        public int TotalSentToClientBytes { get; protected set; }

        /// <summary>
        /// Stop flag that ReadStreamThreadFunction checks between bytes and between packets.
        /// CloseStreams sets it and clears it again after waiting for the thread.
        /// </summary>
        protected bool ShutdownReadTask = false;

        /// <summary>
        /// Only logged when a connect task starts; the endpoint is built from the first installed
        /// service, not from this port.
        /// </summary>
        public int BluetoothPort { get; set; }

        public HubBluetoothManager Manager = null;

        public BluetoothDeviceInfo DeviceInfo = null;
        /// <summary>
        /// Stage flags, set in the order HasPhysicalPaired, HasConnected,
        /// HasStartedTalkingToDevice; SessionUpdate only opens the stream when the earlier two are
        /// set.
        /// </summary>
        public bool HasStartedTalkingToDevice = false;
        public bool HasConnected = false;
        public bool HasPhysicalPaired = false;
        /// <summary>
        /// Set by SetError and SetWarning. While IsError is true, SessionUpdate does nothing but
        /// wait to reset the device.
        /// </summary>
        public bool IsError = false;
        public bool IsWarning = false;

        /// <summary>
        /// Returns the first warning set since the last clear, or a fixed placeholder when none was
        /// recorded.
        /// </summary>
        public string GetWarningMessage()
        {
            if (WarningMessage.Length > 0)
            {
                return WarningMessage;
            }
            else
            {
                return "Unknown Warning";
            }
        }

        public string GetErrorMessage()
        {
            if (ErrorMessage.Length > 0)
            {
                return ErrorMessage;
            }
            else
            {
                return "Unknown Error";
            }
        }

        /// <summary>
        /// Polling pair check: the first call with tryPairing starts a pairing task and returns
        /// false. Later calls return false until the task has completed, then copy its result. With
        /// tryPairing false it only reports the current flag.
        /// </summary>
        public bool IsPhysicalPaired(bool tryPairing = true)
        {
            if (!HasPhysicalPaired)
            {
                if (tryPairing)
                {
                    AttemptToPhysicalPair();
                }
            }
            return HasPhysicalPaired;
        }

        public void Touch()
        {
            PairDateTime = DateTime.Now;
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool IsMoldy()
        {
            return false;
        }

        /// <summary>
        /// Returns true while a connect task is held.
        /// </summary>
        public bool IsActiveAttemptToConnect()
        {
            return (ConnectTask != null);
        }

        /// <summary>
        /// Returns the connected flag right after starting or checking the background connect, so
        /// the first call normally returns false and callers keep calling until it turns true.
        /// </summary>
        public bool Connect()
        {
            AttemptConnection();
            return HasConnected;
        }

        /// <summary>
        /// Tears down the connection and resets the transfer state so that Connect can be tried
        /// again; the pairing flag is left as it is.
        /// </summary>
        public bool Disconnect()
        {
            WriteToOutputQueue("Device Disconnect " + DeviceInfo.DeviceName);
            if (ConnectTask != null)
            {
                WriteToOutputQueue("Shutting down ConnectTask for " + DeviceInfo.DeviceName);
                // Waits at most 50 ms, and the task reference is dropped whether or not the task
                // finished.
                ConnectTask.Wait(50);
                ConnectTask = null;
            }

            CloseStreams();

            if (Client != null)
            {
                Client.Close();
            }

            NetworkStream = null;
            Client = null;
            ClearBluetoothValidation();
            // A new queue rather than a drain, so any packets still held are discarded at once.
            DataPacketQueue = new ConcurrentQueue<HubDataPacket>();
            ReadData.Clear();
            WriteData.Clear();

            ClearWarning();
            ClearError();
            TotalStreamedBluetoothBytes = 0;
            TotalSentToClientBytes = 0;
            HasStartedTalkingToDevice = false;
            HasConnected = false;

            return true;
        }

        /// <summary>
        /// Resets the device to its unpaired start state, but only once pairing, connecting and
        /// reading have all stopped. Otherwise it returns with IsError still set, so SessionUpdate
        /// retries two seconds later.
        /// </summary>
        public void AttemptRebootDevice()
        {
            // Asks the read thread to stop before its state is checked below; the flag is cleared
            // again at the end.
            ShutdownReadTask = true;
            if (PhysicalPairTask != null)
            {
                if (PhysicalPairTask.IsCompleted)
                {
                    PhysicalPairTask = null;
                }
                else
                {
                    // There is a bug.  It is in here, or hung.  Let the manager be our umperator and kill the device again
                    ErrorDateTime = DateTime.Now;  // increments time and thus delays futher connection attempts
                    return;
                }
            }

            if (ConnectTask != null)
            {
                if (ConnectTask.IsCompleted)
                {
                    ConnectTask = null;
                }
                else
                {
                    // There is a bug.  It is in here, or hung.  Let the manager be our umperator and kill the device again
                    ErrorDateTime = DateTime.Now;  // increments time and thus delays futher connection attempts
                    return;
                }
            }

            if (ReadStreamThread != null)
            {
                if (ReadStreamThread.IsAlive)
                {
                    // There is a bug.  It is in here, or hung.  Let the manager be our umperator and kill the device again
                    ErrorDateTime = DateTime.Now;  // increments time and thus delays futher connection attempts
                    return;
                }
                else
                {
                    ReadStreamThread = null;
                }
            }

            HubDataPacket packet;
            // Bounds the drain: after about 100000 dequeues the queue is replaced with an empty
            // one, and the loop then ends.
            int blowThruCounter = 100000;

            while (DataPacketQueue.Count > 0)
            {
                DataPacketQueue.TryDequeue(out packet);
                if (blowThruCounter-- <= 0)
                {
                    DataPacketQueue = new ConcurrentQueue<HubDataPacket>();
                }
            }

            CloseStreams();

            // A client that is still connected cannot connect again, so the next attempt gets a
            // new one.
            if (Client != null)
            {
                Client.Close();
            }

            NetworkStream = null;
            Client = null;
            ReadData.Clear();
            WriteData.Clear();


            // Clears the error fields directly and also resets pairing, so the next cycle starts
            // again from IsPhysicalPaired.
            ErrorDateTime = DateTime.MinValue;
            ErrorMessage = string.Empty;
            WarningMessage = string.Empty;
            TotalStreamedBluetoothBytes = 0;
            TotalSentToClientBytes = 0;
            IsError = false;
            IsWarning = false;
            HasPhysicalPaired = false;
            HasConnected = false;
            HasStartedTalkingToDevice = false;
            ShutdownReadTask = false;
        }

        /// <summary>
        /// Periodic setup driver. It runs the error reset timer, then opens the stream once the
        /// device is paired and connected and the caller passes allSessionBTConnected as true. It
        /// does not start pairing or connecting itself; IsPhysicalPaired and Connect do that.
        /// </summary>
        public void SessionUpdate(bool allSessionBTConnected)
        {
            if (IsError)
            {
                // Example: an error set at 10.0 s triggers a reset on the first call at or after
                // 12.0 s. A reset blocked by a running task moves ErrorDateTime, pushing the next
                // try two seconds further.
                if ((DateTime.Now - ErrorDateTime).TotalSeconds >= 2.0)
                {
                    AttemptRebootDevice();
                }
                return;
            }

            if (!HasPhysicalPaired)
            {
                return;
            }

            if (!HasConnected)
            {
                return;
            }

            if (!allSessionBTConnected)
            {
                return;
            }

            if (!HasStartedTalkingToDevice)
            {
                StartTalkingToDevice();
                // StartTalkingToDevice leaves the flag false on failure, so the next call tries
                // again.
                if (HasStartedTalkingToDevice)
                {
                    WriteToOutput("---------------- Has started talking to " + DeviceInfo.DeviceName);
                }
            }
        }

        /// <summary>
        /// Moves data once the stream is open and does nothing before that.
        /// </summary>
        public void SessionConnectionUpdate()
        {
            if (HasStartedTalkingToDevice)
            {
                TalkToDevice();
            }
        }

        public void Shutdown()
        {
            CloseStreams();
        }

        /// <summary>
        /// Zero or negative sizes are ignored. Example: size 1000 sets StreamReadAmount to 256 and
        /// BufferedReadAmount to 1000, while size 16 sets both to 16. The read thread uses the new
        /// amount for the next packet it builds.
        /// </summary>
        public void SetBufferSize(int size)
        {
            if (size <= 0)
            {
                return;
            }

            WriteToOutput("Set buffer size on " + DeviceInfo.DeviceName + " to " + size);
            StreamReadAmount = Math.Min(size, 256);
            BufferedReadAmount = size;
        }

        public int GetAvailableBytes()
        {
            return AmountStreamed;
        }

        /// <summary>
        /// All or nothing: returns null unless at least amount bytes are buffered. Example: with 10
        /// bytes in ReadData, ReadBytes(4) returns the first 4 and leaves 6, and ReadBytes(12)
        /// returns null and removes nothing.
        /// </summary>
        public byte[] ReadBytes(int amount)
        {
            if (amount <= 0)
            {
                return null;
            }

            if (amount <= AmountStreamed)
            {
                byte[] data = new byte[amount];

                for (int index = 0; index < amount; ++index)
                {
                    data[index] = ReadData[index];
                }
                ReadData.RemoveRange(0, amount);
                WriteToOutput("Read " + amount + " bytes from " + DeviceInfo.DeviceName + " with " + ReadData.Count + " bytes remaining");
                TotalSentToClientBytes += amount;
                return data;
            }

            return null;
        }

        /// <summary>
        /// Null or empty data is ignored. Other bytes are appended and sent on the first
        /// TalkToDevice after the stream is open.
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            if (data.Length == 0)
            {
                return;
            }

            WriteData.AddRange(data);
        }

        public override string ToString()
        {
            return GetReport();
        }

        protected void DumpReport()
        {
            WriteToOutput(GetReport());
        }

        /// <summary>
        /// Example: a paired and connected device named X gives "Bluetooth device X X paired and
        /// connected". When IsError is set, only the error message is reported.
        /// </summary>
        protected string GetReport()
        {
            if (IsError)
            {
                return "Device " + DeviceInfo.DeviceName + " error: " + ErrorMessage;
            }
            StringBuilder builder = new StringBuilder("Bluetooth device " + DeviceInfo.DeviceName);
            if (HasPhysicalPaired)
            {
                if (HasConnected)
                {
                    builder.Append(" " + DeviceInfo.DeviceName + " paired and connected");
                }
                else
                {
                    builder.Append(" " + DeviceInfo.DeviceName + " paired");
                }
            }
            else
            {
                builder.Append(" " + DeviceInfo.DeviceName + " processing");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Called repeatedly: with a task held it only checks for completion and takes the result,
        /// and with no task it starts one. A null service list is allowed through here, but an
        /// empty one is an error.
        /// </summary>
        protected void AttemptToPhysicalPair()
        {
            if (PhysicalPairTask != null)
            {
                WriteToOutput("Testing Physical Pair Task " + DeviceInfo.DeviceName);
                if (PhysicalPairTask.IsCompleted)
                {
                    WriteToOutput("Physical Pair Task Completed " + DeviceInfo.DeviceName);
                    // A canceled or faulted task becomes an error; reading Result on a faulted
                    // task would throw.
                    if (!PhysicalPairTask.IsCanceled && !PhysicalPairTask.IsFaulted)
                    {
                        HasPhysicalPaired = PhysicalPairTask.Result;
                        if (HasPhysicalPaired)
                        {
                            WriteToOutput("Physical Pair Task Successful " + DeviceInfo.DeviceName);
                            WriteToOutput("Device " + DeviceInfo.DeviceName + " has " + (DeviceInfo.InstalledServices != null ? DeviceInfo.InstalledServices.Length : 0) + " services");
                        }
                        else
                        {
                            WriteToOutput("Physical Pair Task Fail - Expected Success! " + DeviceInfo.DeviceName);
                        }
                    }
                    else
                    {
                        SetError("Failed to physical pair with " + DeviceInfo.DeviceName + ".");
                    }

                    // Cleared in every completed case, so after a false result the next call
                    // starts a fresh pairing attempt.
                    PhysicalPairTask = null;
                }
            }
            else
            {
                if (DeviceInfo.InstalledServices != null)
                {
                    if (DeviceInfo.InstalledServices.Length == 0)
                    {
                        SetError("Bluetooth device " + DeviceInfo.DeviceName + " is missing installed services.");
                        return;
                    }
                }

                WriteToOutput("Prepare Physical Pair Task");
                // Created and then started explicitly, so the pair request runs on the thread pool
                // and this call returns at once.
                PhysicalPairTask = new Task<bool>(() =>
                {
                    return BluetoothSecurity.PairRequest(DeviceInfo.DeviceAddress, PairID);
                });
                PhysicalPairTask.Start();
                WriteToOutput("Physical Pair Task Started");
            }
        }

        /// <summary>
        /// Reuses an existing Client while it is not connected. A running connect task is left
        /// alone, and a completed one is cleared so the following call can start another try.
        /// </summary>
        protected void AttemptConnection()
        {
            if (Client == null)
            {
                Client = new BluetoothClient();
            }
            else if (HasConnected)
            {
                return;
            }

            if (ConnectTask != null)
            {
                if (ConnectTask.IsCompleted)
                {
                    ConnectTask = null;
                }
            }
            else
            {
                WriteToOutput("Bluetooth Port " + BluetoothPort);
                ConnectTask = new Task(() =>
                {
                    AttemptConnectionTask();
                });
                ConnectTask.Start();
            }
        }

        /// <summary>
        /// Runs on the connect task. It sets HasConnected only when the client reports connected;
        /// otherwise it records a warning or logs the exception and leaves HasConnected false so
        /// AttemptConnection can retry.
        /// </summary>
        protected void AttemptConnectionTask()
        {
            // Unlike pairing, a null service list is an error here, since there is no service to
            // connect to.
            if (DeviceInfo.InstalledServices == null || DeviceInfo.InstalledServices.Length == 0)
            {
                SetError("Failed to find service on " + DeviceInfo.DeviceName + ".");
                return;
            }

            try
            {
                // The first installed service is the connection target.
                EndPoint = new BluetoothEndPoint(DeviceInfo.DeviceAddress, DeviceInfo.InstalledServices[0]);
            }
            catch (Exception exception)
            {
                PrintException(exception, "Failed endpoint for " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
                return;
            }

            try
            {
                WriteToOutput("Preconnect");
                Client.Connect(EndPoint);
                WriteToOutput("Connect");
                if (Client.Connected)
                {
                    WriteToOutput("Connect to " + DeviceInfo.DeviceName + " at EndPoint " + EndPoint);
                    ClearWarning();
                    HasConnected = true;
                }
                else
                {
                    SetWarning("Failed to connect to " + DeviceInfo.DeviceName + ".");
                }
            }
            catch (Exception exception)
            {
                PrintException(exception, "Failed connection with " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
            }
        }

        /// <summary>
        /// Opens the stream on the connected client after dropping any old received bytes. The 10
        /// ms timeouts keep blocking reads and writes short.
        /// </summary>
        protected void StartTalkingToDevice()
        {
            ReadData.Clear();

            try
            {
                NetworkStream = Client.GetStream();
                if (NetworkStream == null)
                {
                    SetWarning("Failed to open stream " + DeviceInfo.DeviceName + ".");
                    return;
                }
                NetworkStream.ReadTimeout = 10;
                NetworkStream.WriteTimeout = 10;
                ClearWarning();
                HasStartedTalkingToDevice = true;
            }
            catch (Exception exception)
            {
                PrintException(exception, "Failed to read stream for " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
            }
        }

        /// <summary>
        /// One transfer step: it drains received packets (or starts the read thread), then sends
        /// everything queued by WriteBytes in one write.
        /// </summary>
        protected void TalkToDevice()
        {
            try
            {
                if (NetworkStream != null)
                {
                    HandleThreadBasedRead();
                }
                else
                {
                    SetError("StreamReader is null for " + DeviceInfo.DeviceName + ".");
                }
            }
            catch (Exception exception)
            {
                PrintException(exception, "Failed to read stream from " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
            }

            try
            {
                if (NetworkStream != null)
                {
                    if (WriteData.Count > 0)
                    {
                        // Copied into an array so the whole queue goes out in a single Write.
                        byte[] data = WriteData.ToArray();
                        if (data.Length > 0)
                        {
                            string accumulator = "Write " + data.Length + " Bytes to " + DeviceInfo.DeviceName + ":";
                            for (int xx = 0; xx < data.Length; ++xx)
                            {
                                accumulator += " " + data[xx].ToString("X2");
                            }
                            WriteToOutputQueue(accumulator);
                            try
                            {
                                NetworkStream.Write(data, 0, data.Length);
                                NetworkStream.Flush();
                                WriteToOutputQueue("Write of data was successful");
                            }
                            catch (Exception exception)
                            {
                                PrintException(exception, "Failed to write to stream of " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
                            }
                        }
                        // Cleared whether or not the write succeeded, so bytes from a failed write
                        // are not sent again.
                        WriteData.Clear();
                    }
                }
                else
                {
                    SetError("StreamWriter is null for " + DeviceInfo.DeviceName + ".");
                }
            }
            catch (Exception exception)
            {
                PrintException(exception, "Failed to write to stream " + DeviceInfo.DeviceName + ".  Exception type " + exception.GetType() + ".");
            }
        }

        /// <summary>
        /// Returns the frame checker to searching for a start byte, with an empty frame buffer.
        /// </summary>
        protected void ClearBluetoothValidation()
        {
            BluetoothFrameIndex = 0;
            BluetoothFrameValidationState = BluetoothFrameValidationStateEnum.FindB0;
            for (int xx = 0; xx < BluetoothFrameSize; ++xx)
            {
                BluetoothFrameData[xx] = 0;
            }
        }

        /// <summary>
        /// With a live read thread, moves every queued packet into ReadData and feeds each byte to
        /// the frame checker. Otherwise it starts a new read thread, and that call moves no data.
        /// </summary>
        protected void HandleThreadBasedRead()
        {
            if (ReadStreamThread != null && ReadStreamThread.IsAlive)
            {
                if (!DataPacketQueue.IsEmpty)
                {
                    HubDataPacket packet = null;
                    string accumulator = string.Empty;
                    int totalCount = 0;
                    while (DataPacketQueue.TryDequeue(out packet))
                    {
                        if (packet.Count > 0)
                        {
                            if (accumulator.Length > 0)
                            {
                                accumulator += " ";
                            }
                            accumulator += DataToHexString(packet.Data, packet.Count);

                            for (int xx = 0; xx < packet.Count; ++xx)
                            {
                                ReadData.Add(packet.Data[xx]);

                                // The frame checker only logs, since each byte already went into
                                // ReadData above. Trace: a 0x24 seen in FindB0 becomes byte 0, and
                                // the next 22 bytes fill indices 1 to 22. The 24th byte, at index
                                // 23, must be 0x24, and index 22 must be 0x0A.
                                switch (BluetoothFrameValidationState)
                                {
                                    case BluetoothFrameValidationStateEnum.FindB0:
                                        if (packet.Data[xx] == 0x24)
                                        {
                                            BluetoothFrameIndex = 0;
                                            BluetoothFrameValidationState = BluetoothFrameValidationStateEnum.ValidateNextB0;
                                            for (int yy = 0; yy < BluetoothFrameSize; ++yy)
                                            {
                                                BluetoothFrameData[yy] = 0;
                                            }
                                            BluetoothFrameData[0] = packet.Data[xx];
                                        }
                                        break;

                                    case BluetoothFrameValidationStateEnum.ValidateNextB0:
                                        ++BluetoothFrameIndex;
                                        if (BluetoothFrameIndex == BluetoothFrameSize)
                                        {
                                            // A match logs the frame and starts the next one with
                                            // this 0x24 as its byte 0, staying in ValidateNextB0.
                                            if ((packet.Data[xx] == 0x24) && (BluetoothFrameData[BluetoothFrameSize - 1] == 0x0A))
                                            {
                                                BluetoothFrameIndex = 0;
                                                BluetoothFrameValidationState = BluetoothFrameValidationStateEnum.ValidateNextB0;
                                                WriteToOutputQueue("------------------ Dequeue Valid Frame on " + DeviceInfo.DeviceName + " [" + DataToHexString(BluetoothFrameData, BluetoothFrameSize) + "]");
                                                for (int yy = 0; yy < BluetoothFrameSize; ++yy)
                                                {
                                                    BluetoothFrameData[yy] = 0;
                                                }
                                                BluetoothFrameData[0] = packet.Data[xx];
                                            }
                                            else
                                            {
                                                // On a mismatch this byte is not tested as a new
                                                // start; the search for 0x24 resumes from the
                                                // following byte.
                                                BluetoothFrameValidationState = BluetoothFrameValidationStateEnum.FindB0;
                                                WriteToOutputQueue("ERROR------------- Dequeue LOST FRAME on " + DeviceInfo.DeviceName + " [" + DataToHexString(BluetoothFrameData, BluetoothFrameSize) + "]");
                                            }
                                        }
                                        else
                                        {
                                            BluetoothFrameData[BluetoothFrameIndex] = packet.Data[xx];
                                        }
                                        break;
                                }
                            }

                            TotalStreamedBluetoothBytes += packet.Count;
                            totalCount += packet.Count;
                        }
                    }
                    WriteToOutputQueue("Dequeue " + totalCount + " bytes on " + DeviceInfo.DeviceName + " for total of " + ReadData.Count + " bytes [" + accumulator + "]");
                }
                return;
            }
            else
            {
                WriteToOutputQueue("Start Read Bytes " + StreamReadAmount);
                ReadStreamThread = new Thread(new ThreadStart(ReadStreamThreadFunction));
                ReadStreamThread.IsBackground = true;
                ReadStreamThread.Start();
            }
        }

        /// <summary>
        /// Read thread loop: while data is available it builds packets of up to StreamReadAmount
        /// bytes and enqueues them, then idles 5 ms when the stream runs dry. It returns when the
        /// client or stream is gone or disconnected. Exceptions are logged without ending the loop.
        /// </summary>
        protected void ReadStreamThreadFunction()
        {
            while (!ShutdownReadTask)
            {
                try
                {
                    bool readMore = true;
                    while (readMore && !ShutdownReadTask)
                    {
                        if (ShutdownReadTask)
                        {
                            return;
                        }

                        if (Client == null)
                        {
                            return;
                        }

                        if (!Client.Connected)
                        {
                            return;
                        }

                        if (NetworkStream == null)
                        {
                            return;
                        }

                        int readAmount = StreamReadAmount;
                        // A new array for each packet, since every enqueued packet keeps a
                        // reference to its buffer until it is dequeued.
                        byte[] buffer = new byte[readAmount];
                        int length = 0;
                        // Reads only bytes already available, up to StreamReadAmount per packet, so
                        // it does not wait on the stream's read timeout.
                        for (int xx = 0; xx < readAmount && !ShutdownReadTask; ++xx)
                        {
                            if (!NetworkStream.DataAvailable)
                            {
                                break;
                            }

                            int readCount = NetworkStream.ReadByte();
                            if (readCount == -1)
                            {
                                break;
                            }

                            buffer[xx] = (byte)readCount;
                            length += 1;
                        }

                        if (length > 0)
                        {
                            WriteToOutputQueue("BT Read and Queue packet of " + length + " bytes for " + DeviceInfo.DeviceName + " Queue len = " + DataPacketQueue.Count + " [" + DataToHexString(buffer, length) + "]");
                            DataPacketQueue.Enqueue(new HubDataPacket() { Data = buffer, Count = length });
                            // Pauses briefly between packets while data keeps arriving.
                            Thread.Sleep(1);
                        }
                        else
                        {
                            readMore = false;
                        }
                    }

                    if (!ShutdownReadTask)
                    {
                        Thread.Sleep(5);
                    }
                }
                catch (Exception exception)
                {
                    PrintException(exception, "Exception in Task for StreamReader");
                }
            }
        }

        /// <summary>
        /// Only the first error is kept until ClearError or a reset. Setting it also stops the read
        /// thread through CloseStreams.
        /// </summary>
        protected void SetError(string message)
        {
            if (IsError)
            {
                return;
            }

            WriteToOutput("ERR------------- SetError: " + message);
            ErrorDateTime = DateTime.Now;
            ErrorMessage = message;
            IsError = true;
            CloseStreams();
        }

        protected void ClearError()
        {
            ErrorMessage = string.Empty;
            IsError = false;
        }

        /// <summary>
        /// As with SetError, the first warning stays until cleared; unlike SetError, nothing is
        /// closed.
        /// </summary>
        protected void SetWarning(string name)
        {
            if (IsWarning == true)
            {
                return;
            }
            WarningMessage = name;
            IsWarning = true;
        }

        protected void ClearWarning()
        {
            WarningMessage = string.Empty;
            IsWarning = false;
        }

        /// <summary>
        /// Writes the title, then each non-empty line of the exception text indented by two spaces,
        /// to both the normal and the exception queues.
        /// </summary>
        protected void PrintException(Exception e, string title)
        {
            WriteToOutputQueue(title);
            WriteToOutputExceptionQueue(title);

            string[] lines = e.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines != null)
            {
                if (lines.Length > 0)
                {
                    foreach (string line in lines)
                    {
                        WriteToOutputQueue("  " + line);
                        WriteToOutputExceptionQueue("  " + line);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the read thread by setting ShutdownReadTask and polling IsAlive up to 20 times
        /// with 1 ms sleeps. It then drops the thread reference and clears the flag, whether or not
        /// the thread had ended. The network stream and client are not closed here.
        /// </summary>
        protected void CloseStreams()
        {
            WriteToOutputQueue("Closing Streams for " + DeviceInfo.DeviceName);

            try
            {
                if (ReadStreamThread != null)
                {
                    ShutdownReadTask = true;
                    int attemptsLeft = 20;
                    WriteToOutputQueue("Closing ReadStream for " + DeviceInfo.DeviceName);
                    while (ReadStreamThread.IsAlive)
                    {
                        Thread.Sleep(1);
                        attemptsLeft -= 1;
                        if (attemptsLeft <= 0)
                        {
                            break;
                        }
                    }
                    WriteToOutputQueue("ReadStreamThread State for " + DeviceInfo.DeviceName + " is " + ReadStreamThread.IsAlive);
                    ReadStreamThread = null;
                    ShutdownReadTask = false;
                }
            }
            catch (Exception exception)
            {
                PrintException(exception, "Exception on exit");
            }
        }

        /// <summary>
        /// All output goes through Manager, so it must be set before any method that logs.
        /// </summary>
        protected void WriteToOutput(string message)
        {
            Manager.WriteToOutput(message);
        }

        protected void WriteToOutputQueue(string message)
        {
            Manager.WriteToOutputQueue(message);
        }

        protected void WriteToOutputExceptionQueue(string message)
        {
            Manager.WriteToOutputExceptionQueue(message);
        }
    }
}
