/*
 * Runs a single-instance WPF hub window that keeps a link to a parent program and relays its text
 * commands to two child programs and to a Bluetooth device manager. A 50 ms dispatcher timer
 * drives everything on the UI thread: it opens or maintains the hub connection, starts a
 * background communication thread, applies the results that thread queues, opens or closes the
 * child connections, polls the Bluetooth radio and closes the hub once the watched processes are
 * gone. The communication thread reads parent messages, answers Bluetooth requests directly over
 * the hub connection, and hands UI work back through ProcessResultsQueue so that controls are only
 * touched on the UI thread. Log lines from either thread go into concurrent queues, and
 * synchronized writers drain them to files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CharacterHub
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// 
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in textBlockVersion during construction.
        /// </summary>
        protected static String HubVersion = "v1.1.7";

        /// <summary>
        /// Null when no communication thread exists. UpdateCommunicationThread creates it, and
        /// clears it once it has stopped, so that a later tick can start a new one.
        /// </summary>
        protected Thread CommunicationThread;

        /// <summary>
        /// Opened lazily by the first log write once logging is enabled, then reused for the life
        /// of the window.
        /// </summary>
        protected StreamWriter DebugStream, ExceptionStream;
        protected HubBluetoothManager BluetoothManager;


        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(String className, String windowName);

        /// <summary>
        /// Maps each hex digit, in either case, to its value (22 entries).
        /// BluetoothWriteDeviceBytes uses it to check and decode hex payloads, so any other
        /// character makes a payload invalid.
        /// </summary>
        protected Dictionary<Char, byte> CharToHexDictionary = new Dictionary<Char, byte>()
        {
            {'0', 0 }, {'1', 1 }, {'2', 2 }, {'3', 3 }, {'4', 4 }, {'5', 5 }, {'6', 6 },
            {'7', 7 }, {'8', 8 }, {'9', 9 }, {'a', 10 }, {'b', 11 }, {'c', 12 }, {'d', 13 },
            {'e', 14 }, {'f', 15 }, {'A', 10 }, {'B', 11 }, {'C', 12 }, {'D', 13 }, {'E', 14 },
            {'F', 15 },
        };
        /// <summary>
        /// Set either to a process started by the hub or to an already running process found by
        /// name. The timer clears each one after it exits.
        /// </summary>
        protected Process CharacterViewerProcess, MoviePlayerProcess;

        /// //////////////////////////////////////////////////////////////////
        /// 
        /// Results of the process thread are read into the command queue as each
        /// command is processed.  They are then read in turn on the UI thread.
        protected ConcurrentQueue<ProcessResults> ProcessResultsQueue = new ConcurrentQueue<ProcessResults>();
        /// <summary>
        /// Filled from both threads by WriteToOutputQueue, and drained into DebugStream by
        /// FlushDebugQueues. The concurrent type lets the two threads enqueue and dequeue without a
        /// lock.
        /// </summary>
        protected ConcurrentQueue<String> DebugInfoQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds the exception lines that PrintException also sends here. FlushDebugQueues writes
        /// them to the separate exception log.
        /// </summary>
        protected ConcurrentQueue<String> DebugExceptionQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Parent messages waiting to be forwarded. In the code shown, the communication thread is
        /// the only one that enqueues or dequeues these two plain queues, and it sends at most one
        /// message from each per loop pass.
        /// </summary>
        protected Queue<String> ViewerMessages = new Queue<string>();
        protected Queue<String> MovieMessages = new Queue<string>();

        /// <summary>
        /// Ticks every 50 ms, which is 20 ticks per second. All the counters below count these
        /// ticks.
        /// </summary>
        protected DispatcherTimer Timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.05) };
        /// <summary>
        /// The last HubConnection.MessageCounter value shown, so the "Reading Message" text is only
        /// set when the counter changes.
        /// </summary>
        protected int TimerMessageCounter = 0;
        protected DateTime ConnectTimeStamp = DateTime.Now;
        /// <summary>
        /// Written by SetConnectionText and copied into labelConnection by the next tick. After
        /// that the tick clears it, so each text is shown once.
        /// </summary>
        protected String BufferedConnectionText = String.Empty;

        /// <summary>
        /// Counts ticks down between radio checks. Starting at 0 makes the first tick check the
        /// radio, and after each check it is reset to 4, so checks repeat every fifth tick (every
        /// 250 ms).
        /// </summary>
        protected int BluetoothRadioDelayCount = 0;
        protected int BluetoothRadioDelayCountMax = 4;
        /// <summary>
        /// TimerCount cycles from 0 to 20, and reaching 20 calls AttemptToClose. The cycle is 21
        /// ticks, so the check runs about every 1.05 s.
        /// </summary>
        protected int TimerCount = 0, MaxTimerCount = 20;
        /// <summary>
        /// Counts the close checks in a row that found neither watched process. AttemptToClose
        /// closes the hub when it reaches MaxMatLabCount (2).
        /// </summary>
        protected int MatLabCount = 0, MaxMatLabCount = 2;
        protected List<BluetoothControl> BluetoothControls = new List<BluetoothControl>();


        /// <summary>
        /// Created in the constructor with MainWindow set to this. ShutdownHub sets the viewer and
        /// movie connections to null, and the timer's null checks then skip them.
        /// </summary>
        public HubConnection HubConnection = null;
        public ViewerConnection ViewerConnection = null;
        public MoviePlayerConnection MoviePlayerConnection = null;

        protected bool DisableConnectToParent = false;
        protected bool DisableConnectToBluetooth = false;
        protected bool BluetoothRadioActive = false;
        protected bool CharacterViewerLaunched = false;
        protected bool MoviePlayerLaunched = false;
        protected bool HasConnectedToMatLab = false;
        protected bool HasConnectedToUnity = false;
        protected bool HasConnectedToMoviePlayer = false;
        protected bool HasPlacedWindow = false;
        /// <summary>
        /// Off until the parent sends EnableDebugLog. A failed file write turns it off again.
        /// </summary>
        protected bool EnableDebugLog = false;
        /// <summary>
        /// Re-entry guard for Timer_Tick. It is set at the start of the body and cleared only at
        /// the end.
        /// </summary>
        protected bool InTimer = false;
        protected bool SupportBluetoothInitialization = false;
        protected bool SupportBluetoothPairing = false;
        protected bool SupportBluetoothConnection = false;
        protected bool SupportBluetoothTalking = false;
        /// <summary>
        /// Tells the communication loop to stop after its current pass. UpdateCommunicationThread
        /// clears it before starting a new thread, because a new thread would exit at once if the
        /// flag were still set.
        /// </summary>
        protected bool ShutdownConnectionProcess = false;
        /// <summary>
        /// Set and cleared by the BT_Start and BT_Stop commands. While it is true, each tick runs
        /// the Bluetooth session and refreshes the device panel.
        /// </summary>
        protected bool IsActiveBluetoothSession = false;

        /// <summary>
        /// Refuses to run beside another instance, then sets the initial labels, builds the three
        /// connections and the Bluetooth manager, and starts the timer. Any exception here is
        /// logged and closes the window.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // The count includes this process, so a value above 1 means another instance is
                // already running.
                int count = FindProcessCount("CharacterHub");

                if (count > 1)
                {
                    WriteDebugInfo("Too many running");
                    // Returning here skips InitializeComponent and the timer setup, so the window
                    // closes with no controls or connections built.
                    Close();
                    return;
                }

                // This must run before any named control is used. The visibility and label lines
                // below rely on it.
                InitializeComponent();

                stackPanelDebug.Visibility = Visibility.Hidden;
                stackPanelBluetoothDevicePanel.Visibility = Visibility.Hidden;
                stackPanelBluetoothDeviceDebugPanel.Visibility = Visibility.Visible;

                textBlockVersion.Text = HubVersion;
                labelConnection.Content = "Initializing...";

                // These labels only report whether the executables exist next to the program.
                // Nothing is launched until a command or a button click asks for it.
                if (DoesFileExist("CharacterViewer.exe"))
                {
                    labelUnity.Content = "Viewer Disabled";
                }
                else
                {
                    labelUnity.Content = "Missing Viewer";
                }

                if (DoesFileExist("LBMoviePlayer.exe"))
                {
                    labelMoviePlayer.Content = "Movie Player Disabled";
                }
                else
                {
                    labelMoviePlayer.Content = "Missing Movie Player";
                }

                this.HubConnection = new HubConnection() { MainWindow = this };
                this.ViewerConnection = new ViewerConnection() { MainWindow = this };
                this.MoviePlayerConnection = new MoviePlayerConnection() { MainWindow = this };

                // RefreshBluetoothInterface reads BluetoothManager, so the manager has to exist
                // before the first refresh.
                this.BluetoothManager = new HubBluetoothManager() { MainWindow = this };
                this.RefreshBluetoothInterface();

                // The handler is attached before Start, so the first tick reaches Timer_Tick.
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
            catch(Exception e)
            {
                // PrintException only queues its lines. FlushDebugQueues then writes them before
                // Close, and because EnableDebugLog is still false at startup, they are dropped at
                // that point.
                PrintException(e, "Startup");
                SetDebugText("Shutting Down on Exception ", e);

                FlushDebugQueues();
                Close();
            }
        }

        /// ////////////////////////////////////////////////////////////
        /// 
        /// HubWindow delegated methods
        /// 
        public bool DoesFileExist(String fileName)
        {
            // Resolves fileName against the application's base directory, so the result does not
            // depend on the current directory. The log folder, by contrast, is found from the
            // current directory.
            return File.Exists(Path.Combine(GetBaseDirectory(), fileName));
        }

        public String GetFilePath(String filename)
        {
            return Path.Combine(GetBaseDirectory(), filename);
        }

        public String GetBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Only buffers the text, so it can be called from code that must not touch controls
        /// directly. Timer_Tick shows the buffered text on its next pass.
        /// </summary>
        public void SetConnectionText(String text)
        {
            BufferedConnectionText = text;
        }

        public void SetUnityText(String text)
        {
            labelUnity.Content = text;
        }

        public void SetMoviePlayerText(String text)
        {
            labelMoviePlayer.Content = text;
        }

        /// <summary>
        /// Without an exception the text is shown as is. With one, the message is added in
        /// parentheses, as in "Connect failed (timeout)".
        /// </summary>
        public void SetBluetoothDebugText(String title, Exception ex = null)
        {
            if (ex != null)
            {
                textBlockBluetoothDebug.Text = title + " (" + ex.Message + ")";
            }
            else
            {
                textBlockBluetoothDebug.Text = title;
            }
        }

        /// <summary>
        /// Joins the exception message straight after title with no separator, so callers that pass
        /// an exception usually give an empty or space-ended title.
        /// </summary>
        public void SetDebugText(String title, Exception ex = null)
        {
            if (ex != null)
            {
                labelDebug.Content = title + ex.Message;
            }
            else
            {
                labelDebug.Content = title;
            }
        }

        /// <summary>
        /// Queues title and then each line of the exception text, indented by two spaces, to both
        /// the debug and the exception queues. It only queues, so it is safe to call from the
        /// writers' own catch blocks. The lines reach the files at the next FlushDebugQueues.
        /// </summary>
        protected void PrintException(Exception e, String title)
        {
            WriteToOutputQueue(title);
            WriteToOutputExceptionQueue(title);
            // The exception text is split on line feeds, with empty entries removed, so each stack
            // frame becomes its own indented log line.
            String[] split = e.ToString().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (split != null && split.Length > 0)
            {
                foreach (String es in split)
                {
                    WriteToOutputQueue("  " + es);
                    WriteToOutputExceptionQueue("  " + es);
                }
            }
        }

        /// <summary>
        /// Writes straight to the log with a long date and time prefix instead of the short header.
        /// </summary>
        public void WriteToOutputFullTimeStamp(String message)
        {
            DateTime now = DateTime.Now;
            String text = "[" + now.ToLongDateString() + " " + now.ToLongTimeString() + "] " + message;
            WriteDebugInfo(text);
        }

        /// <summary>
        /// Flushes the queued lines first, so that anything queued earlier lands in the file before
        /// this direct line and the file stays in time order. It is called from both threads.
        /// </summary>
        public void WriteToOutput(String message)
        {
            FlushDebugQueues();

            String text = GetTimeHeader() + message;
            WriteDebugInfo(text);
        }

        /// <summary>
        /// The queued variants only enqueue, so they do not wait on the synchronized writers.
        /// </summary>
        public void WriteToOutputQueue(String message)
        {
            String text = GetTimeHeader() + message;
            QueueDebugInfo(text);
        }

        public void WriteToOutputExceptionQueue(String message)
        {
            String text = GetTimeHeader() + message;
            QueueExceptionInfo(text);
        }

        /// <summary>
        /// Drains the debug queue into the debug log, then the exception queue into the exception
        /// log. Each TryDequeue loop runs until the queue is empty, so lines added during the drain
        /// are written too.
        /// </summary>
        protected void FlushDebugQueues()
        {
            if (!DebugInfoQueue.IsEmpty)
            {
                String debugInfo;
                while (DebugInfoQueue.TryDequeue(out debugInfo))
                {
                    WriteDebugInfo(debugInfo);
                }
            }

            if (!DebugExceptionQueue.IsEmpty)
            {
                String debugExceptionInfo;
                while (DebugExceptionQueue.TryDequeue(out debugExceptionInfo))
                {
                    WriteDebugExceptionInfo(debugExceptionInfo);
                }
            }
        }

        /// <summary>
        /// Gives a prefix with the day, abbreviated month and year, then 12-hour time with
        /// milliseconds and the AM/PM marker, ending in a space.
        /// </summary>
        protected String GetTimeHeader()
        {
            return "Local time: " + DateTime.Now.ToString("dd'-'MMM'-'y h:mm:ss.fff tt ");
        }

        protected void QueueDebugInfo(String info)
        {
            DebugInfoQueue.Enqueue(info);
        }

        protected void QueueExceptionInfo(String info)
        {
            DebugExceptionQueue.Enqueue(info);
        }

        /// <summary>
        /// Logging is off until the parent sends EnableDebugLog, so writes before then are dropped.
        /// The log folder is resolved against the current directory, not the program directory.
        /// The UI and communication threads both write, so one writes at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void WriteDebugInfo(String info, bool isException = false)
        {
            if (!EnableDebugLog)
            {
                return;
            }

            try
            {
                if (DebugStream == null)
                {
                    // The folder is relative to the current directory, one level up. It is created
                    // here, and WriteDebugExceptionInfo only opens its file once this folder
                    // exists.
                    if (!Directory.Exists(@"..\Logs"))
                    {
                        Directory.CreateDirectory(@"..\Logs");
                    }
                    if (Directory.Exists(@"..\Logs"))
                    {
                        DateTime now = DateTime.Now;
                        // The file name is stamped to the minute. StreamWriter(path) overwrites an
                        // existing file, so two runs started in the same minute write to the same
                        // name and the second replaces the first.
                        String dateHeader = "_" + now.ToString("yMMddHHmm");
                        DebugStream = new StreamWriter(@"..\Logs\hub_log" + dateHeader + ".txt");
                    }
                }

                if (DebugStream != null)
                {
                    DebugStream.WriteLine(info);
                    // Flushing after every line keeps the file complete up to the last line even
                    // if the process ends abruptly.
                    DebugStream.Flush();
                }
            }
            catch (Exception e)
            {
                // If writing fails, logging stops until the parent enables it again, so the queued
                // error lines are dropped rather than failing and queueing more without end.
                EnableDebugLog = false;
                PrintException(e, "WriteDebugInfo");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void WriteDebugExceptionInfo(String info)
        {
            if (!EnableDebugLog)
            {
                return;
            }

            try
            {
                // The folder is not created here. The exception log opens only after
                // WriteDebugInfo has created the folder, or if it already exists.
                if (ExceptionStream == null && Directory.Exists(@"..\Logs"))
                {
                    DateTime now = DateTime.Now;
                    String dateHeader = "_" + now.ToString("yMMddHHmm");
                    ExceptionStream = new StreamWriter(@"..\Logs\hub_exception_log" + dateHeader + ".txt");
                }

                if (ExceptionStream != null)
                {
                    ExceptionStream.WriteLine(info);
                    ExceptionStream.Flush();
                }
            }
            catch (Exception e)
            {
                EnableDebugLog = false;
                PrintException(e, "WriteDebugInfo");
            }
        }


        // ////////////////////////////////////////////////////////////////
        /// Update Thread Processing
        /// 
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Each tick's first action is a WriteToOutput call, so queued log lines from both
            // threads are flushed at least every 50 ms.
            WriteToOutput("Timer_Tick " + InTimer);
            // A nested tick returns at once, so two passes never run over the shared state at the
            // same time.
            if (InTimer)
            {
                return;
            }
            InTimer = true;

            // Placement runs once, on the first tick, when the window exists and the native
            // FindWindow call can find it by title.
            if (!HasPlacedWindow)
            {
                PlaceWindow();
            }

            // ////////////////////////////////////////////
            /// 
            /// Check HubConnection to see if it connected
            /// 
            try
            {
                // The connection step tries to connect while the link is down, and while it is up
                // it keeps the link alive, runs the communication thread and applies queued
                // results. Every step in this block is skipped when DisableConnectToParent is set.
                if (!DisableConnectToParent)
                {
                    if (!HubConnection.IsConnection)
                    {

                        // A successful open sets HasConnectedToMatLab, which lets AttemptToClose
                        // close the hub later once the watched processes disappear.
                        if (HubConnection.OpenConnection())
                        {
                            HasConnectedToMatLab = true;
                        }
                        else
                        {
                            // This runs on every tick where the open fails. Once the hub has
                            // connected at some point, two failed ticks with neither watched
                            // process running are enough to close the window.
                            AttemptToClose();
                        }
                        ConnectTimeStamp = DateTime.Now;
                    }
                    else
                    {
                        // ///////////////////////////////////////////////////////////////
                        // Maintain MatLab connection with heartbeat messaging
                        HubConnection.MaintainConnection();

                        // ///////////////////////////////////////////////////////////////
                        // Update the hub communications processing process
                        UpdateCommunicationThread();

                        // /////////////////////////////////////////////////////////////////////////////////////////
                        // With a Concurrent Queue any message from our communication thread has been processed
                        // and sent to us. Process messages and update the UI while we are in the UI thread.
                        while (ProcessResultsQueue.Count > 0)
                        {
                            // Results are applied here on the UI thread in queue order. Each item
                            // can carry several flags, and they are applied in the fixed order
                            // below.
                            ProcessResults newItem;

                            if (ProcessResultsQueue.TryDequeue(out newItem))
                            {
                                if (newItem.ProcessException != null)
                                {
                                    SetDebugText("", newItem.ProcessException);
                                }
                                if (newItem.ConnectionText.Length > 0)
                                {
                                    SetConnectionText(newItem.ConnectionText);
                                }
                                if (newItem.DebugText.Length > 0)
                                {
                                    SetDebugText(newItem.DebugText);
                                }
                                if (newItem.BluetoothDebugText.Length > 0)
                                {
                                    SetBluetoothDebugText(newItem.BluetoothDebugText);
                                }

                                if (newItem.LaunchMoviePlayer)
                                {
                                    LaunchMoviePlayer();
                                }
                                if (newItem.LaunchUnityPlayer)
                                {
                                    LaunchCharacterViewer();
                                }
                                if (newItem.ShutdownMoviePlayer)
                                {
                                    ShutdownMoviePlayer();
                                }
                                if (newItem.ShutdownUnityPlayer)
                                {
                                    ShutdownCharacterViewer();
                                }
                                if (newItem.HideHub)
                                {
                                    HideHub();
                                }
                                if (newItem.ShutdownHub)
                                {
                                    ShutdownHub();
                                    // The window is closing, so the loop stops here and any later
                                    // results are left unapplied.
                                    break;
                                }
                                if (newItem.Disconnect)
                                {
                                    this.HubConnection.CloseConnection();
                                }
                                if (newItem.RefreshBluetoothInterface)
                                {
                                    RefreshBluetoothInterface();
                                }
                            }
                        }
                    }

                    // Child links follow the launch flags. A launched child with no link gets an
                    // open attempt on every tick until it succeeds, and a link whose child is no
                    // longer marked launched is closed.
                    if (this.ViewerConnection != null)
                    {
                        if (!this.ViewerConnection.IsConnection && CharacterViewerLaunched)
                        {
                            if (this.ViewerConnection.OpenConnection())
                            {
                                labelUnity.Content = "Connected to CharacterViewer";
                                HasConnectedToUnity = true;
                            }
                        }
                        else if (this.ViewerConnection.IsConnection && !CharacterViewerLaunched)
                        {
                            this.ViewerConnection.CloseClient();
                            labelUnity.Content = "Disconnected from CharacterViewer";
                        }
                    }
                    if (this.MoviePlayerConnection != null)
                    {
                        if (!this.MoviePlayerConnection.IsConnection && MoviePlayerLaunched)
                        {
                            if (this.MoviePlayerConnection.OpenConnection())
                            {
                                labelMoviePlayer.Content = "Connected to Movie Player";
                                HasConnectedToMoviePlayer = true;
                            }
                        }
                        else if (this.MoviePlayerConnection.IsConnection && !MoviePlayerLaunched)
                        {
                            this.MoviePlayerConnection.CloseClient();
                            labelMoviePlayer.Content = "Disconnected from Movie Player";
                        }
                    }

                    // With the 21-tick cycle of TimerCount, this check runs about once a second
                    // while the parent link is up.
                    if (TimerCount == MaxTimerCount)
                    {
                        AttemptToClose();
                    }
                    // This picks up children that exit on their own or are closed by the user.
                    // Clearing the flag also makes the link check above close the child's link on
                    // the next tick.
                    if (CharacterViewerProcess != null && CharacterViewerProcess.HasExited)
                    {
                        CharacterViewerLaunched = false;
                        CharacterViewerProcess = null;
                        buttonLaunchUnity.Content = CharacterViewerLaunched ? "Shutdown Unity" : "Launch Unity";
                    }
                    if (MoviePlayerProcess != null && MoviePlayerProcess.HasExited)
                    {
                        MoviePlayerLaunched = false;
                        MoviePlayerProcess = null;
                        buttonLaunchMoviePlayer.Content = MoviePlayerLaunched ? "Shutdown Movie PLayer" : "Launch Movie Player";
                    }
                }
            }
            catch(Exception eX)
            {
                PrintException(eX, "Timer_Tick Message Processing");
            }


            // /////////////////////////////////////////////////////////////////////
            /// 
            /// Check Bluetooth Radio status and Bluetooth Sessions
            /// 
            try
            {
                // The post-decrement compares the old value. With a maximum of 4 the comparisons
                // go 4, 3, 2, 1, 0, so the radio is checked on every fifth tick.
                if (BluetoothRadioDelayCount-- <= 0)
                {
                    if (BluetoothManager.IsBluetoothRadioOn())
                    {
                        if (!BluetoothRadioActive)
                        {
                            BluetoothRadioActive = true;
                            BluetoothManager.EnableBluetooth();
                            RefreshBluetoothInterface();
                        }
                        else
                        {
                            // This only runs while the radio stays on. Enable and disable are
                            // called only when the radio state changes.
                            BluetoothManager.CheckForMoldyDevices();
                        }
                    }
                    else
                    {
                        if (BluetoothRadioActive)
                        {
                            BluetoothRadioActive = false;
                            BluetoothManager.DisableBluetooth();
                            RefreshBluetoothInterface();
                        }
                    }
                    // This is reset only after a check, so the delay restarts from the latest
                    // radio check.
                    BluetoothRadioDelayCount = BluetoothRadioDelayCountMax;
                }
                // The session runs here, on the UI thread, while the communication thread
                // separately calls ProcessConnectionSession.
                if (!DisableConnectToBluetooth && IsActiveBluetoothSession)
                {
                    if (BluetoothManager.IsInitializing || BluetoothManager.IsInitialized)
                    {
                        BluetoothManager.ProcessSession();
                    }
                    RefreshBluetoothInterface();
                }
            }
            catch(Exception eX)
            {
                PrintException(eX, "Timer_Tick Bluetooth Management");
            }



            // ////////////////////////////
            /// Update connection status
            /// 
            if (BufferedConnectionText.Length > 0)
            {
                // Buffered text takes priority over the message counter. When both change in one
                // tick, the counter text waits for a tick with no buffered text.
                labelConnection.Content = BufferedConnectionText;
                BufferedConnectionText = String.Empty;
            }
            else if (HubConnection != null && TimerMessageCounter != HubConnection.MessageCounter)
            {
                // This text also goes through the buffer, so it appears on the following tick.
                SetConnectionText("Reading Message " + HubConnection.MessageCounter);
                TimerMessageCounter = HubConnection.MessageCounter;
            }
            // The counter rises from 0 to 20 and then wraps to 0, so the value 20 is seen once
            // every 21 ticks.
            TimerCount++;
            if (TimerCount > MaxTimerCount)
            {
                TimerCount = 0;
            }

            InTimer = false;
        }

        /// <summary>
        /// Sizes the window to a third of the primary screen's width and half its height, and puts
        /// it 8 pixels from the top-right corner. On a 1920×1080 screen it is 640×540 at x = 1920 −
        /// 640 − 8 = 1272 and y = 8.
        /// </summary>
        protected void PlaceWindow()
        {
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            int width = (int)(screenWidth / 3);
            int height = (int)(screenHeight / 2);
            int xMargin = 8;
            int yMargin = 8;
            int x = (int)(screenWidth - width - xMargin);
            int y = yMargin;

            // FindWindow with a null class finds a top-level window by title, so another window
            // with the same title could be found instead.
            IntPtr handle = FindWindow(null, this.Title);
            // In Win32, an insert-after value of 0 is HWND_TOP and flags of 0 apply both the
            // position and the size.
            SetWindowPos(handle, 0, x, y, width, height, 0);

            HasPlacedWindow = true;
        }

        /// <summary>
        /// Called on every connected tick. It starts a thread when there is none and clears the
        /// reference once the thread has ended, so a stopped loop is restarted on the tick after it
        /// is cleared.
        /// </summary>
        protected void UpdateCommunicationThread()
        {
            if (CommunicationThread != null)
            {
                if (!CommunicationThread.IsAlive)
                {
                    CommunicationThread = null;
                }
            }
            else
            {
                ShutdownConnectionProcess = false;

                CommunicationThread = new Thread(new ThreadStart(PerformCommunicationTask));
                // As a background thread it does not keep the process running after the window
                // closes.
                CommunicationThread.IsBackground = true;
                CommunicationThread.Start();
            }
        }

        /// <summary>
        /// Runs on the communication thread until ShutdownConnectionProcess is set. Each pass
        /// drives the Bluetooth connection session, reads all waiting parent messages, sends
        /// Bluetooth replies straight over HubConnection, queues UI work for the timer, and
        /// forwards at most one queued message to each child.
        /// </summary>
        protected void PerformCommunicationTask()
        {
            try
            {
                while (!ShutdownConnectionProcess)
                {
                    // This runs on every pass, even while the parent link is down.
                    BluetoothManager.ProcessConnectionSession();

                    if (this.HubConnection.IsConnection)
                    {
                        this.HubConnection.Process();

                        try
                        {
                            if (this.HubConnection.IsMessage)
                            {
                                String message;
                                // The message is matched in the order below. Exact names are
                                // compared with CompareTo, "BT_" commands with a parameter are
                                // matched by prefix, and any message that matches nothing and does
                                // not start with "MP_" goes to the viewer.
                                while (this.HubConnection.ReadMessage(out message))
                                {
                                    WriteToOutput("-- MSG: " + message);
                                    if (message.CompareTo("OpenCharacterViewer") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { LaunchUnityPlayer = true });
                                    }
                                    else if (message.CompareTo("CloseCharacterViewer") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { ShutdownUnityPlayer = true });
                                    }
                                    else if (message.CompareTo("OpenMoviePlayer") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { LaunchMoviePlayer = true });
                                    }
                                    else if (message.CompareTo("CloseMoviePlayer") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { ShutdownMoviePlayer = true });
                                    }
                                    else if (message.CompareTo("EnableDebugLog") == 0)
                                    {
                                        // This is set from this thread, so log writes made by
                                        // either thread from here on reach the file.
                                        EnableDebugLog = true;
                                        WriteToOutput("Start Logging");
                                    }
                                    /// ///////////////////////////////
                                    /// Bluetooth API
                                    /// 
                                    else if (message.CompareTo("BT_IsRadioOn") == 0)
                                    {
                                        BluetoothIsRadioOn();
                                    }
                                    else if (message.StartsWith("BT_IsVirtualPairedDevice"))
                                    {
                                        // TruncateMessage removes the command word. For example
                                        // "BT_IsVirtualPairedDevice Sensor1" passes "Sensor1" on.
                                        ProcessResults newItem2 = BluetoothIsVirtualPairedDevice(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_IsPairedDevice"))
                                    {
                                        ProcessResults newItem2 = BluetoothIsPhysicalPairedDevice(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_EjectPairedDevices"))
                                    {
                                        ProcessResults newItem2 = BluetoothEjectPairedDevices();
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_ConnectDevice"))
                                    {
                                        ProcessResults newItem2 = BluetoothConnectDevice(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_DisconnectDevice"))
                                    {
                                        ProcessResults newItem2 = BluetoothDisconnectDevice(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_SetDeviceBufferSize"))
                                    {
                                        ProcessResults newItem2 = BluetoothSetDeviceBufferSize(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_GetDeviceBytesAvailable"))
                                    {
                                        ProcessResults newItem2 = BluetoothGetDeviceBytesAvailable(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_ReadDeviceBytes"))
                                    {
                                        ProcessResults newItem2 = BluetoothReadDeviceBytes(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_WriteDeviceBytes"))
                                    {
                                        ProcessResults newItem2 = BluetoothWriteDeviceBytes(TruncateMessage(message));
                                        if (newItem2 != null)
                                        {
                                            ProcessResultsQueue.Enqueue(newItem2);
                                        }
                                    }
                                    else if (message.StartsWith("BT_CloseDevice"))
                                    {
                                        BluetoothCloseDevice(TruncateMessage(message));
                                    }
                                    else if (message.CompareTo("BT_Start") == 0)
                                    {
                                        BluetoothStart();
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { RefreshBluetoothInterface = true });
                                    }
                                    else if (message.CompareTo("BT_Stop") == 0)
                                    {
                                        BluetoothStop();
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { RefreshBluetoothInterface = true });
                                    }
                                    else if (message.CompareTo("HideHub") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { HideHub = true });
                                    }
                                    else if (message.CompareTo("CloseHub") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { ShutdownHub = true });
                                    }
                                    else if (message.CompareTo("Disconnect") == 0)
                                    {
                                        ProcessResultsQueue.Enqueue(new ProcessResults() { Disconnect = true });
                                    }
                                    else if (message.StartsWith("MP_"))
                                    {
                                        // Movie player messages are forwarded with their "MP_"
                                        // prefix kept.
                                        MovieMessages.Enqueue(message);
                                    }
                                    else
                                    {
                                        ViewerMessages.Enqueue(message);
                                    }
                                }
                            }

                            // Only one message per queue is sent on each pass. A burst is
                            // therefore sent over several passes, about 1 ms apart, and messages
                            // wait while the child's link is down.
                            if (this.MoviePlayerConnection != null && this.MoviePlayerConnection.IsConnection && MovieMessages.Count > 0)
                            {
                                this.MoviePlayerConnection.SendMessage(MovieMessages.Dequeue());
                            }
                            if (this.ViewerConnection != null && this.ViewerConnection.IsConnection && ViewerMessages.Count > 0)
                            {
                                this.ViewerConnection.SendMessage(ViewerMessages.Dequeue());
                            }

                        }
                        catch (Exception e)
                        {
                            PrintException(e, "PCT Handle Connection");
                        }
                    }
                    // The 1 ms sleep keeps the loop from spinning a core while it polls.
                    Thread.Sleep(1);
                }
            }
            catch (Exception e)
            {
                PrintException(e, "Perform Communication Task");
            }
        }

        /// <summary>
        /// If either watched process is running, it marks the parent as seen and resets the miss
        /// count. If the parent was seen before and neither process is running, it counts a miss
        /// and closes the hub on the second one. In every case it sets ShutdownConnectionProcess,
        /// so the communication thread stops and UpdateCommunicationThread restarts it on a later
        /// tick.
        /// </summary>
        protected void AttemptToClose()
        {
            // FindProcess matches the whole process name, ignoring case. Finding either process
            // counts as the parent being present.
            Process process = FindProcess("matlab");
            if (process != null)
            {
                HasConnectedToMatLab = true;
                MatLabCount = 0;
            }

            Process vprocess = FindProcess("senz");
            if (vprocess != null)
            {
                HasConnectedToMatLab = true;
                MatLabCount = 0;
            }

            WriteDebugInfo("Checking Timer Count - Connect? " + HasConnectedToMatLab + " Count " + MatLabCount);
            if (HasConnectedToMatLab)
            {
                WriteDebugInfo("Checking Executables " + (process != null ? "matlab" : "no matlab") + ", " 
                    + (vprocess != null ? "ergosenz" : "no ergosenz"));
                // Before the parent has ever been seen, misses are not counted, so the hub never
                // closes before a first connection.
                if (process == null && vprocess == null)
                {
                    WriteDebugInfo("Attempt Shutdown " + MatLabCount);
                    MatLabCount++;
                    if (MatLabCount >= MaxMatLabCount)
                    {
                        WriteDebugInfo("Shutting Down for failing to find matlab");
                        FlushDebugQueues();
                        Close();
                    }
                }
            }

            // This runs even when the window is closing or the parent is present, so each close
            // check interrupts the communication loop until it is restarted.
            ShutdownConnectionProcess = true;
        }

        /// <summary>
        /// Hides the window and its taskbar button without closing it. The timer and the
        /// connections keep running.
        /// </summary>
        protected void HideHub()
        {
            this.WindowState = WindowState.Minimized;
            this.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// Stops the communication thread, closes every link, asks the running children to close,
        /// and then closes the window. The call order matters because the thread uses
        /// HubConnection.
        /// </summary>
        protected void ShutdownHub()
        {
            ShutdownConnectionProcess = true;
            // Waits up to 20 × 10 ms = 200 ms for the thread to finish its current pass, then
            // continues whether or not it has ended.
            for (int count = 20; CommunicationThread != null && CommunicationThread.IsAlive && count > 0; count--)
            {
                Thread.Sleep(10);
            }

            WriteDebugInfo("Shutting Down");

            this.HubConnection.CloseConnection();
            if (CharacterViewerLaunched)
            {
                if (this.ViewerConnection != null)
                {
                    this.ViewerConnection.CloseConnection();
                    // Setting the connection to null makes the timer's link checks skip it while
                    // the window closes.
                    this.ViewerConnection = null;
                }
                ShutdownCharacterViewer();
            }

            if (MoviePlayerLaunched)
            {
                if (this.MoviePlayerConnection != null)
                {
                    this.MoviePlayerConnection.CloseConnection();
                    this.MoviePlayerConnection = null;
                }
                ShutdownMoviePlayer();
            }

            FlushDebugQueues();
            Close();
        }

        /// <summary>
        /// An already running process with the same name is adopted instead of starting a second
        /// copy. Only when none exists is the executable started from the base directory. The label
        /// and the toggle button then show whether it is available.
        /// </summary>
        protected void LaunchCharacterViewer()
        {
            if (CharacterViewerLaunched)
            {
                return;
            }

            if (!DoesFileExist("CharacterViewer.exe"))
            {
                SetDebugText("Cannot find CharacterViewer.exe");
            }

            CharacterViewerProcess = FindProcess("CharacterViewer");
            if (CharacterViewerProcess != null)
            {
                SetDebugText("CharacterViewer Process Found");
                CharacterViewerLaunched = true;
            }
            else
            {

                string filePath = GetFilePath("CharacterViewer.exe");
                SetDebugText("CharacterViewer@" + filePath);
                if (File.Exists(filePath))
                {
                    // Process.Start can return null, and then the launched flag stays false and
                    // the label reports the failure.
                    CharacterViewerProcess = Process.Start(filePath);
                    if (CharacterViewerProcess != null)
                    {
                        CharacterViewerLaunched = true;
                    }
                }
            }
            if (CharacterViewerLaunched)
            {
                labelUnity.Content = "Unity is available";
            }
            else
            {
                labelUnity.Content = "Unable to launch unity";
            }
            buttonLaunchUnity.Content = CharacterViewerLaunched ? "Shutdown Unity" : "Launch Unity";
        }

        /// <summary>
        /// CloseMainWindow only asks the program to close its main window. It is not a forced kill,
        /// and the reference is dropped either way.
        /// </summary>
        protected void ShutdownCharacterViewer()
        {
            if (!CharacterViewerLaunched)
            {
                return;
            }

            if (CharacterViewerProcess != null && !CharacterViewerProcess.HasExited)
            {
                CharacterViewerProcess.CloseMainWindow();
            }
            CharacterViewerLaunched = false;
            CharacterViewerProcess = null;
            buttonLaunchUnity.Content = CharacterViewerLaunched ? "Shutdown Unity" : "Launch Unity";
        }

        /// <summary>
        /// Follows the same steps as LaunchCharacterViewer for the movie player: it adopts a
        /// running process, starts the executable if the file exists, and updates the label and the
        /// button.
        /// </summary>
        protected void LaunchMoviePlayer()
        {
            if (MoviePlayerLaunched)
            {
                return;
            }

            if (!DoesFileExist("LBMoviePlayer.exe"))
            {
                SetDebugText("Cannot find LBMoviePlayer.exe");
            }

            MoviePlayerProcess = FindProcess("LBMoviePlayer");
            if (MoviePlayerProcess != null)
            {
                SetDebugText("LBMoviePlayer Process Found");
                MoviePlayerLaunched = true;
            }
            else
            {
                string filePath = GetFilePath("LBMoviePlayer.exe");
                SetDebugText("MoviePlayer@" + filePath);

                if (File.Exists(filePath))
                {
                    MoviePlayerProcess = Process.Start(filePath);
                    if (MoviePlayerProcess != null)
                    {
                        MoviePlayerLaunched = true;
                    }
                }
            }
            if (MoviePlayerLaunched)
            {
                labelMoviePlayer.Content = "Movie Player is available";
            }
            else
            {
                labelMoviePlayer.Content = "Unable to launch Movie Player";
            }
            buttonLaunchMoviePlayer.Content = MoviePlayerLaunched ? "Shutdown Movie Player" : "Launch Movie Player";
        }

        /// <summary>
        /// Asks the movie player's main window to close and drops the reference. When nothing is
        /// launched it does nothing.
        /// </summary>
        protected void ShutdownMoviePlayer()
        {
            if (!MoviePlayerLaunched)
            {
                return;
            }

            if (MoviePlayerProcess != null && !MoviePlayerProcess.HasExited)
            {
                MoviePlayerProcess.CloseMainWindow();
            }
            MoviePlayerLaunched = false;
            MoviePlayerProcess = null;
            buttonLaunchMoviePlayer.Content = MoviePlayerLaunched ? "Shutdown Movie Player" : "Launch Movie Player";
        }

        /// <summary>
        /// ///////////////////////////////////////
        /// 
        /// Bluetooth Commands
        /// 
        /// </summary>
        protected void BluetoothStart()
        {
            // The flag makes repeated BT_Start commands call StartSession only once. BluetoothStop
            // does the same for StopSession.
            if (!IsActiveBluetoothSession)
            {
                IsActiveBluetoothSession = true;
                BluetoothManager.StartSession();
            }
        }

        protected void BluetoothStop()
        {
            if (IsActiveBluetoothSession)
            {
                IsActiveBluetoothSession = false;
                BluetoothManager.StopSession();
            }
        }

        /// <summary>
        /// Replies to the parent with 1 when the radio is on and 0 when it is off.
        /// </summary>
        protected void BluetoothIsRadioOn()
        {
            if (BluetoothManager.IsBluetoothRadioOn())
            {
                HubConnection.SendMessage(1);
            }
            else
            {
                HubConnection.SendMessage(0);
            }
        }

        /// <summary>
        /// Takes the device name left after the command word. It replies 1 or 0 with the result of
        /// the virtual pair, and asks for a panel refresh either way. An empty name gets a 0 reply
        /// and no refresh.
        /// </summary>
        protected ProcessResults BluetoothIsVirtualPairedDevice(String message)
        {
            if (message.Length > 0)
            {
                WriteToOutput("BEGIN VIRTUAL PAIR CALL");
                if (BluetoothManager.VirtualPair(message))
                {
                    HubConnection.SendMessage(1);
                    WriteToOutput("END VIRTUAL PAIR CALL - SUCCESS");
                    return new ProcessResults() { RefreshBluetoothInterface = true };
                }
                else
                {
                    HubConnection.SendMessage(0);
                    WriteToOutput("END VIRTUAL PAIR CALL - FAIL");
                    return new ProcessResults() { RefreshBluetoothInterface = true };
                }
            }
            else
            {
                HubConnection.SendMessage(0);
            }
            // Returning null tells the caller there is nothing to queue for the UI.
            return null;
        }

        protected ProcessResults BluetoothIsPhysicalPairedDevice(String message)
        {
            if (message.Length > 0)
            {
                WriteToOutput("BEGIN PHYSICAL PAIR CALL");
                if (BluetoothManager.PhysicalPair(message))
                {
                    HubConnection.SendMessage(1);
                    WriteToOutput("END PHYSICAL PAIR CALL - SUCCESS");
                    return new ProcessResults() { RefreshBluetoothInterface = true };
                }
                else
                {
                    HubConnection.SendMessage(0);
                    WriteToOutput("END PHYSICAL PAIR CALL - FAIL");
                    return new ProcessResults() { RefreshBluetoothInterface = true };
                }
            }
            else
            {
                HubConnection.SendMessage(0);
            }

            return null;
        }

        /// <summary>
        /// Takes no parameter. It replies 1 or 0 and asks for a refresh whatever the outcome.
        /// </summary>
        protected ProcessResults BluetoothEjectPairedDevices()
        {
            WriteToOutput("BEGIN EJECT PAIRED DEVICES CALL");
            if (BluetoothManager.EjectPairedDevices())
            {
                HubConnection.SendMessage(1);
                WriteToOutput("END EJECT PAIRED DEVICES CALL - SUCCESS");
                return new ProcessResults() { RefreshBluetoothInterface = true };
            }
            else
            {
                HubConnection.SendMessage(0);
                WriteToOutput("END EJECT PAIRED DEVICES CALL - FAIL");
                return new ProcessResults() { RefreshBluetoothInterface = true };
            }
        }

        /// <summary>
        /// Expects "name port", for example "Sensor1 3". A port that does not parse becomes 0. Any
        /// other shape, or a failed connect, replies 0. Wrong input also sets a warning on the
        /// manager.
        /// </summary>
        protected ProcessResults BluetoothConnectDevice(String message)
        {
            if (message.Length > 0)
            {
                // The split keeps empty entries, so "Sensor1  3" with two spaces gives three parts
                // and is rejected.
                String[] split = message.Split(new char[] { ' ' });
                if (split.Length == 2 && split[0].Length > 0)
                {
                    int port;
                    if (!Int32.TryParse(split[1], out port))
                    {
                        port = 0;
                    }
                    if (BluetoothManager.Connect(split[0], port))
                    {
                        HubConnection.SendMessage(1);
                        return new ProcessResults() { RefreshBluetoothInterface = true };
                    }
                }
                else
                {
                    BluetoothManager.SetWarning("Invalid connect message '" + message + "'.");
                }
            }
            else
            {
                BluetoothManager.SetWarning("Incomplete connect message.");
            }
            HubConnection.SendMessage(0);
            return null;
        }

        /// <summary>
        /// Needs exactly two space-separated parts but only uses the first as the device name. It
        /// replies 1 and asks for a refresh only when the disconnect succeeds.
        /// </summary>
        protected ProcessResults BluetoothDisconnectDevice(String message)
        {
Console.WriteLine("Enter Disconnect Device " + message);
            if (message.Length > 0)
            {
                String[] split = message.Split(new char[] { ' ' });
                if (split.Length == 2 && split[0].Length > 0)
                {
Console.WriteLine("Disconnect Device " + split[0]);
                    if (BluetoothManager.Disconnect(split[0]))
                    {
Console.WriteLine("Disconnected Device " + split[0]);
                        HubConnection.SendMessage(1);
                        return new ProcessResults() { RefreshBluetoothInterface = true };
                    }
                }
            }
Console.WriteLine("Failed to disconnect Device " + message);
            HubConnection.SendMessage(0);
            return null;
        }

        /// <summary>
        /// Expects "name size". Empty entries are dropped here, so extra spaces are accepted. It
        /// replies 1 only when the size parses and the manager accepts it.
        /// </summary>
        protected ProcessResults BluetoothSetDeviceBufferSize(String message)
        {
            if (message.Length > 0)
            {
                String[] split = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int size;
                if (split.Length == 2 && Int32.TryParse(split[1], out size))
                {
                    if (BluetoothManager.SetDeviceBufferSize(split[0], size))
                    {
                        HubConnection.SendMessage(1);
                        return new ProcessResults() { RefreshBluetoothInterface = true };
                    }
                }
            }
            HubConnection.SendMessage(0);
            return null;
        }

        /// <summary>
        /// Replies with the manager's byte count itself, not a 1 or 0 status. Only an empty device
        /// name gets the 0 reply here.
        /// </summary>
        protected ProcessResults BluetoothGetDeviceBytesAvailable(String message)
        {
            if (message.Length > 0)
            {
                int bytesAvailable = BluetoothManager.GetDeviceBytesAvailable(message);
                HubConnection.SendMessage(bytesAvailable);
                return new ProcessResults() { RefreshBluetoothInterface = true };
            }
            HubConnection.SendMessage(0);
            return null;
        }

        /// <summary>
        /// Expects "name count". On success the bytes themselves are the reply to the parent. When
        /// the count is not positive or the read returns a different length, the only result is an
        /// error text for the Bluetooth debug line.
        /// </summary>
        protected ProcessResults BluetoothReadDeviceBytes(String message)
        {
            String errorMessage = String.Empty;
            if (message.Length > 0)
            {
                String[] split = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int count;
                if (split.Length == 2 && Int32.TryParse(split[1], out count))
                {
                        if (count > 0)
                    {
                    byte[] bytes = BluetoothManager.ReadDeviceBytes(split[0], count);
                    // A short read counts as a failure. For example, a request for 16 bytes that
                    // returns 10 sends nothing back.
                    if (bytes != null && bytes.Length == count)
                    {
                        HubConnection.SendMessage(bytes);
                        WriteToOutput("ReadDeviceBytes has read " + count + " bytes");
                        return new ProcessResults() { RefreshBluetoothInterface = true };
                    }
                    else
                    {
                        errorMessage = "Bluetooth ReadDeviceBytes amount does not match request of " + count + " bytes";
                        WriteToOutput("ReadDeviceBytes has failed");
                    }
                }
                else
                {
                    errorMessage = "Bluetooth ReadDeviceBytes amount is zero";
                }
            }
            }
            if (errorMessage.Length > 0)
            {
                return new ProcessResults() { BluetoothDebugText = errorMessage };
            }
            return null;
        }

        /// <summary>
        /// Expects "name hexdata", with two hex digits per byte. The whole payload is checked
        /// before anything is decoded, so a bad digit anywhere means nothing is written. The reply
        /// is 1 after the write, or 0 with an error text for the debug line.
        /// </summary>
        protected ProcessResults BluetoothWriteDeviceBytes(String message)
        {
            String errorMessage = String.Empty;
            if (message.Length > 0)
            {
                String[] split = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 2)
                {
                    String data = split[1];
                    // The low bit of the length tests for an even number of digits. "abc" fails
                    // here, and "1aFF" goes on to give 2 bytes.
                    if ((data.Length & 0x01) == 0)
                    {
                        int count = data.Length / 2;
                        byte[] bytes = new byte[count];
                        bool areValid = true;
                        // The first pass only checks the pairs, and the second, below, decodes
                        // them.
                        for (int index = 0; index < count; index++)
                        {
                            if (!IsValidByteValue(data[index * 2], data[index * 2 + 1]))
                            {
                                areValid = false;
                            }
                        }
                        if (areValid)
                        {
                            // With "1aFF", pair 0 gives 1×16+10 = 26 and pair 1 gives 15×16+15 =
                            // 255.
                            for (int index = 0; index < count; index++)
                            {
                                bytes[index] = ComputeByteValue(data[index * 2], data[index * 2 + 1]);
                            }
                            BluetoothManager.WriteDeviceBytes(split[0], bytes);
                            HubConnection.SendMessage(1);
                            return new ProcessResults() { RefreshBluetoothInterface = true };
                        }
                        else
                        {
                            errorMessage = "Bluetooth Write has bad hex values.  Data = '" + data + "'.";
                        }
                    }
                    else
                    {
                        errorMessage = "Bluetooth Write length is not even.  Data = '" + data + "'.";
                    }
                }
            }
            HubConnection.SendMessage(0);
            if (errorMessage.Length > 0)
            {
                return new ProcessResults() { BluetoothDebugText = errorMessage };
            }
            return null;
        }

        protected bool IsValidByteValue(Char hi, Char lo)
        {
            if (CharToHexDictionary.ContainsKey(hi) && CharToHexDictionary.ContainsKey(lo))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when either character is not a hex digit. Callers check with IsValidByteValue
        /// first, so that 0 is never mistaken for real data.
        /// </summary>
        protected byte ComputeByteValue(Char hi, Char lo)
        {
            byte value = 0;
            if (CharToHexDictionary.ContainsKey(hi) && CharToHexDictionary.ContainsKey(lo))
            {
                value = (byte)(CharToHexDictionary[hi] * 16 + CharToHexDictionary[lo]);
            }
            return value;
        }

        /// <summary>
        /// Replies 1 whatever the manager's close does.
        /// </summary>
        protected void BluetoothCloseDevice(String message)
        {
            BluetoothManager.CloseDevice(message);
            HubConnection.SendMessage(1);
        }

        /// <summary>
        /// Returns everything after the first space. "BT_ConnectDevice Sensor1 3" gives "Sensor1
        /// 3". With no space, or a space at index 0, it returns an empty string, and each handler
        /// treats that as a missing parameter.
        /// </summary>
        protected String TruncateMessage(String message)
        {
            int index = message.IndexOf(' ');
            if (index > 0)
            {
                return message.Substring(index + 1);
            }
            else
            {
                return String.Empty;
            }
        }


        /// <summary>
        /// This returns the first process whose name equals processName exactly, ignoring case.
        /// </summary>
        protected Process FindProcess(String processName)
        {
            // The first match in the system's process list is returned, so with several matches
            // which one is returned is not defined here.
            Process[] processes = Process.GetProcesses();
            foreach (Process currentProcess in processes)
            {
                if (currentProcess != null && currentProcess.ProcessName.ToLower().CompareTo(processName.ToLower()) == 0)
                {
                    return currentProcess;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the processes whose name equals processName, ignoring case. The constructor
        /// counts its own name, so the running hub itself is part of the total.
        /// </summary>
        protected int FindProcessCount(String processName)
        {
            Process[] processes = Process.GetProcesses();
            int count = 0;
            for (int index = 0; index < processes.Length; index++)
            {
                Process currentProcess = processes[index];
                if (currentProcess != null && currentProcess.ProcessName.ToLower().CompareTo(processName.ToLower()) == 0)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Redraws the radio indicator, the retry text, the latest manager error and one control
        /// per available device. It must run on the UI thread, which is why the communication
        /// thread only asks for it through ProcessResults.
        /// </summary>
        protected void RefreshBluetoothInterface()
        {
            // The indicator is white with a gray outline while the radio is off, and green while
            // it is on.
            Brush color = Brushes.White;
            Brush strokeColor = Brushes.Gray;
            if (BluetoothRadioActive)
            {
                color = Brushes.Green;
                strokeColor = Brushes.Green;
            }
            ellipseBluetoothRadio.Fill = color;
            ellipseBluetoothRadio.Stroke = strokeColor;
            // Retry status is only updated during an active session, so the last text stays after
            // the session stops.
            if (IsActiveBluetoothSession)
            {
                textBlockBluetoothRetries.Text = BluetoothManager.GetRetryStatus();
            }
            // An empty error leaves the current debug text as it is, so earlier messages stay
            // until a new error replaces them.
            String error = BluetoothManager.GetBluetoothError();
            if (error.Length > 0)
            {
                textBlockBluetoothDebug.Text = error;
            }

            {
                // Only devices in the virtual paired list get a control. Any other available
                // device has its control removed, so un-pairing a device clears it on the next
                // refresh.
                foreach (var item in BluetoothManager.AvailableDevices)
                {
                    String deviceName = item.DeviceInfo.DeviceName;
                    if (BluetoothManager.VirtualPairedDeviceNames.Contains(deviceName))
                    {
                        RefreshBluetoothDevice(item, deviceName, BluetoothManager.SelectedDeviceNames.Contains(deviceName));
                    }
                    else
                    {
                        RemoveBluetoothDevice(item);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the control by device name and removes it from both the list and the panel. When
        /// the last one goes, both device panels are hidden.
        /// </summary>
        protected void RemoveBluetoothDevice(HubBluetoothDevice device)
        {
            BluetoothControl ctrl = BluetoothControls.Find(control => control.GetBluetoothName().Equals(device.DeviceInfo.DeviceName));
            if (ctrl == null)
            {
                return;
            }

            // The control was found in this list just above, so this check always holds.
            if (BluetoothControls.Contains(ctrl))
            {
                BluetoothControls.Remove(ctrl);
                stackPanelBluetoothDevices.Children.Remove(ctrl);
                if (stackPanelBluetoothDevices.Children.Count == 0)
                {
                    stackPanelBluetoothDevicePanel.Visibility = Visibility.Hidden;
                    stackPanelBluetoothDeviceDebugPanel.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Creates a control the first time a name is seen and then shows the device's most
        /// advanced state. Controls are matched by name, so two devices with the same name share
        /// one control.
        /// </summary>
        protected void RefreshBluetoothDevice(HubBluetoothDevice device, String deviceName, bool isExpected)
        {
            BluetoothControl ctrl = BluetoothControls.Find(control => control.GetBluetoothName().Equals(deviceName));
            // A new control shows the panels again, because RemoveBluetoothDevice hides them when
            // the list empties.
            if (ctrl == null)
            {
                ctrl = new BluetoothControl();
                BluetoothControls.Add(ctrl);
                ctrl.textBlockBluetooth.Text = deviceName;
                ctrl.textBlockExpected.Text = isExpected ? "Expected" : "Noticed";
                stackPanelBluetoothDevices.Children.Add(ctrl);
                stackPanelBluetoothDevicePanel.Visibility = Visibility.Visible;
                stackPanelBluetoothDeviceDebugPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // The label can change from "Noticed" to "Expected" but never back, so a device
                // once selected stays "Expected" on screen.
                if (ctrl.textBlockExpected.Text.Equals("Noticed") & isExpected)
                {
                    ctrl.textBlockExpected.Text = "Expected";
                }
            }

            if (device != null)
            {
                // States are checked in priority order: error, talking, connected, physically
                // paired, then virtually paired. Only the first match is shown.
                if (device.IsError)
                {
                    ctrl.SetEllipseShape(Brushes.Red, 3, true);
                    ctrl.textBlockStatus.Text = "Error has occured";
                }
                else
                {
                    if (device.HasStartedTalkingToDevice)
                    {
                        // Queued bytes are those streamed but not yet sent to the client. For
                        // example, 500 streamed with 320 sent shows "Queued bytes 180".
                        int totalStreamed = device.TotalStreamedBluetoothBytes;
                        int totalSentToClient = device.TotalSentToClientBytes;
                        if (totalStreamed > 0)
                        {
                            ctrl.SetEllipseShape(Brushes.Green, 3, true);
                            ctrl.textBlockStatus.Text = "Streamed bytes " + totalStreamed + " : Queued bytes " + 
                                (totalStreamed - totalSentToClient);
                        }
                        else
                        {
                            ctrl.SetEllipseShape(Brushes.Blue, 3, true);
                            ctrl.textBlockStatus.Text = "Device Talking";
                        }
                    }
                    else if (device.HasConnected)
                    {
                        ctrl.SetEllipseShape(Brushes.Blue, 5, false);
                        ctrl.textBlockStatus.Text = "Device Connected";
                    }
                    else
                    {
                        if (device.HasPhysicalPaired)
                        {
                            ctrl.SetEllipseShape(Brushes.Blue, 3, false);
                            ctrl.textBlockStatus.Text = "Device Physical Paired";
                        }
                        else
                        {
                            ctrl.SetEllipseShape(Brushes.DarkGray, 3, true);
                            ctrl.textBlockStatus.Text = "Device Virtual Paired";
                        }
                    }
                }
            }
            else
            {
                ctrl.SetEllipseShape(Brushes.DarkGray, 3, false);
                ctrl.textBlockStatus.Text = "Device not found";
            }
        }

        /// <summary>
        /// Clears the manager and every device control. The device panel is hidden while the debug
        /// panel stays visible, and all four support flags are turned off.
        /// </summary>
        protected void ResetBluetooth()
        {
            BluetoothManager.Reset();
            BluetoothControls.Clear();
            stackPanelBluetoothDevices.Children.Clear();
            stackPanelBluetoothDevicePanel.Visibility = Visibility.Hidden;
            stackPanelBluetoothDeviceDebugPanel.Visibility = Visibility.Visible;

            SupportBluetoothInitialization = false;
            SupportBluetoothPairing = false;
            SupportBluetoothConnection = false;
            SupportBluetoothTalking = false;
        }

        /// <summary>
        /// The button toggles the viewer: it shuts it down when launched and launches it otherwise.
        /// The movie player button below works the same way.
        /// </summary>
        private void buttonLaunchUnity_Click(object sender, RoutedEventArgs e)
        {
            if (CharacterViewerLaunched)
            {
                ShutdownCharacterViewer();
            }
            else
            {
                LaunchCharacterViewer();
            }
        }

        private void buttonLaunchMoviePlayer_Click(object sender, RoutedEventArgs e)
        {
            if (MoviePlayerLaunched)
            {
                ShutdownMoviePlayer();
            }
            else
            {
                LaunchMoviePlayer();
            }
        }

        /// <summary>
        /// Children are asked to close before the window closes. The communication thread and links
        /// are not stopped here, unlike in ShutdownHub.
        /// </summary>
        private void buttonCloseHub_Click(object sender, RoutedEventArgs e)
        {
            if (CharacterViewerLaunched)
            {
                ShutdownCharacterViewer();
            }
            if (MoviePlayerLaunched)
            {
                ShutdownMoviePlayer();
            }

            WriteDebugInfo("Shutting Down on Click");
            FlushDebugQueues();
            Close();
        }

        /// <summary>
        /// DragMove lets the user drag the window by this text block, since it starts a drag while
        /// the left button is held.
        /// </summary>
        private void textBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }
    }
}
