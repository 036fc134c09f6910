using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace CharacterHub
{
    /// <summary>
    /// Used to connect to the network system and message the characters
    /// </summary>
    public class HubConnection
    {
        #region Data

        /// <summary>
        /// Define strings to splt packets
        /// </summary>
        protected const string BeginString = "<$Begin>";

        /// <summary>
        /// Define strings to splt packets
        /// </summary>
        protected const string EndString = "<$End>";

        /// <summary>
        /// All of the current active messages
        /// </summary>
        protected ConcurrentQueue<string> ClientMessages = new ConcurrentQueue<string>();

        /// <summary>
        /// Store the message if it is incomplete
        /// </summary>
        protected string ClientMessage = String.Empty;

        /// <summary>
        /// Stores the time of the connection
        /// </summary>
        protected DateTime ConnectTime = DateTime.MinValue;

        /// <summary>
        /// Where are we going to connect to?
        /// </summary>
        protected IPAddress LocalAddress = IPAddress.Parse("127.0.0.1");

        /// <summary>
        /// Port used to connect to the encoder
        /// </summary>
        protected int LocalPort = 8887;

        /// <summary>
        /// Client used to connect to the randomizer
        /// </summary>
        protected TcpClient TcpClient;

        /// <summary>
        /// Task used to connect to the randomizer
        /// </summary>
        protected Task TcpClientTask;

        /// <summary>
        /// Number of attempts that have been made to connect to the randomizer
        /// </summary>
        protected int AttemptCounter = 0;

        /// <summary>
        /// Whether a connection currently exists to the randomizer
        /// </summary>
        protected bool IsConnected = false;

        /// <summary>
        /// Number of messages that have been processed
        /// </summary>
        public int MessageCounter = 0;

        #endregion

        /// <summary>
        /// Returns the widnow for the main interface
        /// </summary>
        public MainWindow MainWindow { get; set; }

        /// <summary>
        /// True only while a TcpClient exists and reports Connected; unlike IsConnected, this
        /// reflects the socket itself, so comparing the two detects a dropped link.
        /// </summary>
        public bool IsConnection
        {
            get { return TcpClient != null && TcpClient.Connected; }
        }

        /// <summary>
        /// Are there any available messages?
        /// </summary>
        public bool IsMessage
        {
            get { return ClientMessages.Count > 0; }
        }

        /// <summary>
        /// Open a connection
        /// </summary>
        public bool OpenConnection()
        {
            // Determine if a task already exists
            if (TcpClientTask != null)
            {
                // Does the task have a result?
                if (TcpClientTask.IsCompleted)
                {
                    // Check if success
                    if (TcpClient.Connected)
                    {
                        // Reached on a later call after ConnectAsync finished; the caller polls
                        // this method, so success is observed one call after the task completes.
                        WriteDebugText("Connected Successfully");
                        MainWindow.SetConnectionText("Connected Successfully");
                        AttemptCounter = 0;
                        IsConnected = true;
                        // Clearing the task lets the next call that finds no connection start a
                        // fresh attempt.
                        TcpClientTask = null;

                        // Tell the system to launch the player
                        return true;
                    }

                    // Success or failure, end the task
                    if (TcpClientTask.Exception != null)
                    {
                        WriteDebugText("Connection Failure: " + TcpClientTask.Exception.Message);
                    }
                    else
                    {
                        WriteDebugText("Connection Failure: Unknown");
                    }
                    // The next attempt closes this TcpClient and starts on a new one.
                    TcpClientTask = null;
                }
            }
            else
            {
                // Start attemping to connect

                AttemptCounter++;
                // The dot count cycles 1, 2, 3 with the attempt number: attempt 1 gives "..",
                // attempt 2 "...", attempt 3 ".".
                var connectingString = "Attempting Connection";
                for (int ix = AttemptCounter % 3; ix >= 0; ix--)
                    connectingString += ".";

                WriteDebugText(connectingString);
                MainWindow.SetConnectionText(connectingString);

                try
                {
                    ConnectTime = DateTime.Now;
                    // A client that has been connected cannot connect again, so each attempt
                    // starts on a new one.
                    if (TcpClient != null)
                        TcpClient.Close();
                    TcpClient = new TcpClient { NoDelay = true };

                    // Returns at once; the outcome is checked on a later call through
                    // TcpClientTask.IsCompleted.
                    TcpClientTask = TcpClient.ConnectAsync(LocalAddress, LocalPort);
                }
                catch (Exception ex)
                {
                    // A synchronous throw leaves TcpClientTask null, so the next call starts
                    // another attempt.
                    WriteDebugText("Connection Failure: " + ex.Message);
                }
            }

            // True is returned only on the call that first sees a completed, connected task.
            return false;
        }

        /// <summary>
        /// Closes the connection
        /// </summary>
        public void CloseConnection()
        {
            if (TcpClient != null)
            {
                // Close the client connection
                TcpClient.Close();
                // Nulling the client makes the next OpenConnection create a new TcpClient, since a
                // closed one cannot reconnect.
                TcpClient = null;
            }

            // Reset the count
            MessageCounter = 0;

            // Change the label
            MainWindow.SetConnectionText("Connection Closed");
        }

        /// <summary>
        /// Maintain the connection, attempting to reconnect if there is none.
        /// </summary>
        public void MaintainConnection()
        {
            if (!IsConnection)
            {
                // The lost message is shown once per drop; IsConnected is only set true in
                // OpenConnection on success.
                if (IsConnected)
                {
                    WriteDebugText("Lost Connection");
                    MainWindow.SetConnectionText("Lost Connection");
                    IsConnected = false;
                }
                OpenConnection();
            }
        }

        /// <summary>
        /// Process the current packets
        /// </summary>
        public void Process()
        {
            // Reading must come first so text received this pass is split into messages in the
            // same pass.
            ProcessAvailableData();
            ProcessClientMessage();
        }

        /// <summary>
        /// Sends a message containing a signed 32-bit integer in big-endian order
        /// </summary>
        /// <param name="data"></param>
        public void SendMessage(int data)
        {
            if (!IsConnection)
                return;

            var stream = TcpClient.GetStream();
            // Most significant byte first: 258 is sent as 00 00 01 02.
            stream.WriteByte((byte)((data >> 24) & 0xff));
            stream.WriteByte((byte)((data >> 16) & 0xff));
            stream.WriteByte((byte)((data >> 8) & 0xff));
            stream.WriteByte((byte)(data & 0xff));
            stream.Flush();
        }

        /// <summary>
        /// Send a binary message without any processing
        /// </summary>
        /// <param name="data"></param>
        public void SendMessage(byte[] data)
        {
            if (!IsConnection)
                return;

            var stream = TcpClient.GetStream();
            // Written as given with no length prefix or markers; a null array throws here.
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Read a message
        /// </summary>
        /// <param name="message"></param>
        public bool ReadMessage(out string message)
        {
            message = String.Empty;
            // The count check skips the dequeue when empty; TryDequeue still guards a race with
            // another reader.
            if (!IsMessage) return false;
            if (ClientMessages.TryDequeue(out message))
            {
                // Increment message counter
                MessageCounter++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Write to the debug output
        /// </summary>
        /// <param name="text"></param>
        protected void WriteDebugText(string text)
        {
            MainWindow.WriteToOutput(text);
        }

        /// <summary>
        /// Process the packets received from the client
        /// </summary>
        protected void ProcessClientMessage()
        {
            // Process the client messages
            ClientMessage = ProcessMessage(ClientMessage, ClientMessages);
        }

        /// <summary>
        /// Process the message, returning any remaining text
        /// </summary>
        /// <returns></returns>
        protected string ProcessMessage(string message, ConcurrentQueue<string> messages)
        {
            // Runs until no complete pair is left; any text without both markers is returned and
            // kept for the next pass.
            while (message.Length > 0)
            {
                MainWindow.SetConnectionText("Processing Message " + message);
                var beginIndex = message.IndexOf(BeginString);
                var endIndex = message.IndexOf(EndString);
                // Text is held until both markers have arrived, so a message split across reads is
                // joined before parsing.
                if (beginIndex < 0 || endIndex < 0)
                    break;
                // An end marker before the first begin marker is stale; it and everything before
                // it are dropped.
                if (endIndex > beginIndex)
                {
                    // Trimming to the begin marker shifts indexes by beginIndex, which is why the
                    // length subtracts it.
                    message = message.Substring(beginIndex);
                    var start = BeginString.Length;
                    // For "x<$Begin>ab<$End>", beginIndex 1, endIndex 11, start 8: length 11-1-8 =
                    // 2 gives "ab".
                    var submsg = message.Substring(start, endIndex - beginIndex - start);

                    // An empty pair "<$Begin><$End>" is discarded without queuing.
                    if (submsg.Length > 0)
                        messages.Enqueue(submsg);

                    // Recomputed because the string was trimmed above.
                    endIndex = message.IndexOf(EndString);

                    message = message.Substring(endIndex + EndString.Length);
                }
                else
                {
                    message = message.Substring(endIndex + EndString.Length);
                }
            }

            return message;
        }

        /// <summary>
        /// If there is any available data, process it
        /// </summary>
        protected void ProcessAvailableData()
        {
            ProcessClient();
        }

        /// <summary>
        /// Process packets received from the connected client
        /// </summary>
        protected void ProcessClient()
        {
            // Check if there is something to read on the Client
            if (!IsConnection)
                return;

            // Available 0 returns early so Read is never called with nothing waiting, which would
            // block.
            if (TcpClient == null || TcpClient.Available == 0)
                return;

            ClientMessage += ReadClientData(TcpClient);
        }

        /// <summary>
        /// Read data from the client
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        protected string ReadClientData(TcpClient client)
        {
            // A fresh 4096-byte buffer is used each call; larger inputs are read in several passes
            // of the loop.
            byte[] myReadBuffer = new byte[4096];
            string data = String.Empty;

            // Incoming message may be larger than the buffer size.
            if (MessageCounter == 0 && client.Available > 0)
                MainWindow.SetConnectionText("Reading Stream");
            // Reads only what has already arrived; bytes still in transit are picked up on a later
            // Process call.
            while (client.Available > 0)
            {
                var numberOfBytesRead = client.GetStream().Read(myReadBuffer, 0, myReadBuffer.Length);
                // ASCII decoding turns bytes above 127 into '?', so non-ASCII text does not
                // survive.
                data += Encoding.ASCII.GetString(myReadBuffer, 0, numberOfBytesRead);
            }

            return data;
        }
    }
}
