using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace CharacterHub
{
    abstract public class ClientConnection
    {
        protected const string BeginString = "<$Begin>";
        protected const string EndString = "<$End>";

        protected TcpListener TcpListener = null;
        protected TcpClient TcpClient = null;

        /// <summary>
        /// Lists of complete frame payloads; ClientMessages is filled from socket data and emptied
        /// oldest first by ReadMessage.
        /// </summary>
        protected List<string> ServerMessages = new List<string>();
        protected List<string> ClientMessages = new List<string>();
        /// <summary>
        /// Partial text kept between calls: bytes after the last complete frame wait here until
        /// their end marker arrives.
        /// </summary>
        protected string ServerMessage = String.Empty;
        protected string ClientMessage = String.Empty;

        /// <summary>
        /// Time of the last connection attempt; starting at MinValue makes the first Process call
        /// attempt at once.
        /// </summary>
        protected DateTime ConnectTime = DateTime.MinValue;
        protected IPAddress LocalAddress = IPAddress.Parse("127.0.0.1");
        protected int LocalPort;
        protected string ClientName = "Unknown";
        protected int MessageCounter = 0;
        protected int AttemptCounter = 0;
        protected bool IsConnected = false;

        public MainWindow MainWindow { get; set; }

		/// <summary>
		/// True only while an accepted client exists and its socket still reports connected;
		/// IsConnected is the remembered state that Process uses to notice a drop.
		/// </summary>
		public bool IsConnection { get { return TcpClient != null && TcpClient.Connected; } }
        public bool IsMessage { get { return ClientMessages.Count > 0; } }

        public bool OpenConnection()
        {
            AttemptCounter += 1;
            string attemptString = "Waiting for " + ClientName + " Connection";
            // Cycles one to three dots; for example, attempt 1 gives numDots 1 and two dots, and
            // attempt 3 gives 0 and one dot.
            int numDots = AttemptCounter % 3;
            for (int i = 0; i <= numDots; ++ i) { attemptString += "."; }
            SetClientText(attemptString);
            try
            {
                // Stamped before anything can throw, so even a failed attempt delays the next
                // retry by four seconds.
                ConnectTime = DateTime.Now;
                // The listener is created and started once and reused on later attempts.
                if (TcpListener == null)
                {
                    TcpListener = new TcpListener(LocalAddress, LocalPort);
                    TcpListener.Start();
                    MainWindow.SetDebugText("Starting " + ClientName + " Listener", null);
                }
                // Checking Pending first keeps AcceptTcpClient from blocking the polling caller
                // when no client is waiting.
                if (TcpListener.Pending())
                {
                    // A client that dropped is closed before the new one takes its place.
                    if (TcpClient != null) { TcpClient.Close(); }
                    TcpClient = TcpListener.AcceptTcpClient();
                    SetClientText("Connected Successfully");
                    AttemptCounter = 0;
                    IsConnected = true;
                    return true;
                }
            }
            catch(Exception ex)
            {
                MainWindow.SetDebugText("Connection Failure: ", ex);
            }
            return false;
        }

        public void CloseClient()
        {
            // Only a connected client is closed and dropped; the listener keeps running, so a new
            // client can be accepted later.
            if (TcpClient != null && TcpClient.Connected) { TcpClient.Close(); TcpClient = null; }
            SetClientText("Client Closed");
        }

        public void CloseConnection()
        {
            if (TcpClient != null && TcpClient.Connected) { TcpClient.Close(); }
            if (TcpListener != null) { TcpListener.Stop(); }
            SetClientText("Connection Closed");
        }

        public void Process()
        {
            if (! IsConnection)
            {
                // Reports a drop once: IsConnected is cleared, so later polls stay quiet until the
                // next accept.
                if (IsConnected)
                {
                    SetClientText("Lost Connection");
                    IsConnected = false;
                }
                // Inside the four-second window the method falls through and still processes
                // buffers; only a failed attempt returns early.
                if ((DateTime.Now - ConnectTime).TotalSeconds >= 4.0)
                {
                    if (! OpenConnection()) { return; }
                }
            }
            ProcessAvailableData();
            ProcessClientMessage();
            ProcessServerMessage();
        }

        public void SendMessage(string message)
        {
            if (! IsConnection) { return; }
            // Frames the text with the markers the reader splits on; the ASCII encoder replaces
            // characters outside ASCII.
            string messageString = BeginString + message + EndString;
            Byte[] bytes = Encoding.ASCII.GetBytes(messageString);
            TcpClient.GetStream().Write(bytes, 0, bytes.Length);
        }

        public bool ReadMessage(out string message)
        {
            message = string.Empty;
            if (! IsMessage) { return false; }
            message = ClientMessages[0];
            ClientMessages.RemoveAt(0);
            MessageCounter += 1;
            SetClientText("Reading Message " + MessageCounter);
            return true;
        }

        protected void ProcessClientMessage()
        {
            ClientMessage = ProcessMessage(ClientMessage, ClientMessages);
        }

        protected void ProcessServerMessage()
        {
            ServerMessage = ProcessMessage(ServerMessage, ServerMessages);
        }

        /// <summary>
        /// Pulls every complete frame out of message into messages and returns the leftover. A
        /// missing marker stops the loop and keeps the text for the next call. An end marker before
        /// the first begin marker discards everything up to and including it. For example,
        /// "&lt;$End&gt;x&lt;$Begin&gt;a" loses "&lt;$End&gt;", then stops and returns
        /// "x&lt;$Begin&gt;a".
        /// </summary>
        protected string ProcessMessage(string message, List<string> messages)
        {
            while (message.Length > 0)
            {
                SetClientText("Processing Message " + message);
                int beginIndex = message.IndexOf(BeginString);
                int  endIndex = message.IndexOf(EndString);
                if (beginIndex < 0 || endIndex < 0) { break; }
                if (endIndex > beginIndex)
                {
                    // After trimming, BeginString sits at 0 but endIndex is still the old offset,
                    // so the length subtracts beginIndex. For example with "xx<$Begin>ab<$End>",
                    // beginIndex=2, start=8, endIndex=12, giving length 2, so "ab".
                    message = message.Substring(beginIndex);
                    int start = BeginString.Length;
                    string data = message.Substring(start, (endIndex - beginIndex - start));
                    // Empty frames such as "<$Begin><$End>" are consumed but not queued.
                    if (data.Length > 0) { messages.Add(data); }
                    // Recomputed because message was trimmed, so the cut lands just after this
                    // frame's end marker.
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

        protected void ProcessAvailableData()
        {
            ProcessClient();
        }

        protected void ProcessClient()
        {
            // Returning when nothing is available keeps the read loop from blocking on an idle
            // stream.
            if (TcpClient == null || TcpClient.Available == 0) { return; }
            ClientMessage += ReadClientData(TcpClient);
        }

        protected string ReadClientData(TcpClient client)
        {
            Byte[] bytes = new byte[4096];
            string returnMessage = string.Empty;
            // The status is shown only before the first message has been read.
            if (MessageCounter == 0 && client.Available > 0) { SetClientText("Reading Stream"); }
            // Reads in chunks of up to 4096 bytes until the socket reports nothing buffered; a
            // frame split across reads is completed later through the leftover buffer.
            while (client.Available > 0)
            {
		        int bytesAvailable = client.GetStream().Read(bytes, 0, bytes.Length);
		        returnMessage += Encoding.ASCII.GetString(bytes, 0, bytesAvailable);
            }
            return returnMessage;
        }

        /// <summary>
        /// Each subclass implements this to send status text to its own window label.
        /// </summary>
        abstract protected void SetClientText(string text);
    }
}
