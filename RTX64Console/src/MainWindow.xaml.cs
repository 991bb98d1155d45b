/*
 * Runs a console window that connects over loopback TCP to a local server, identifies itself with
 * a connect packet, then shows the text output the server sends. The constructor reads
 * configuration and the command line. WindowLoaded opens the socket, restores font settings and
 * awaits ServerConnectionLoop on a worker thread. That loop reads each 24-byte header and its
 * payload, decodes the payload with BytesToPayload, and on output packets queues text in
 * textToAppend under _textoutputLock, trimming old lines. A polling task checks TextHasChanged
 * every GuiUpdateInterval milliseconds and posts UpdateText to the UI thread unless a mouse button
 * is held. Stop and terminate packets set breakLoop, which ends both loops and may shut down the
 * application.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using RTX64Console.Windows.Find;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using IntervalZero.RTX64.Config;

namespace RTX64Console
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Suffix for default save file names; it is set only on the per-process path and stays
        /// null otherwise, so SaveButton_Click then builds a name without a suffix.
        /// </summary>
        private string saveTitle;

        private readonly string defaultTitle = "RTX64 Subsystem Output";

        /// <summary>
        /// Nullable so a three-state checkbox can bind to it; the setter stores true only for true,
        /// so null is saved as false, and every set is persisted at once.
        /// </summary>
        public bool? IsWordWrapOn
        {
            get
            {
                return RTX64Console.Properties.Settings.Default.IsWordWrapOn;
            }
            set
            {
                RTX64Console.Properties.Settings.Default.IsWordWrapOn = value == true;
                RTX64Console.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Guards textToAppend, CountOfLines, TextHasChanged and edits to MainTextbox;
        /// ClearButtonClick, UpdateText and the output handler each take it on the UI thread and
        /// release it in a finally block on that same thread.
        /// </summary>
        Mutex _textoutputLock = new Mutex();

        /// <summary>
        /// Compared with the target PID parsed from the command line; a match gives the window the
        /// system console title and save suffix.
        /// </summary>
        private const uint SystemConsoleFakePID = 0xFFFEFFFE;

        // Used as a cookie to determine if this is was rtss.exe rather than something else 
        private readonly string consoleCmdCookie = "56a279e9253c453512c1a56c582123eb2aee5072";

        // User has manually stopped subsystem. If this is true, RTX64Console just closes.
        private bool subsysStop = false;

        // Packets between console and rtss have magic number in header
        private const uint packetMagicNumber = 0x1337C00D;

        // Protocol version
        private const uint prodVersion = 4000;
        /// <summary>
        /// Both are set from the command line only in per-process mode; otherwise modulePID stays
        /// 0, and that 0 is the PID the connect packet carries.
        /// </summary>
        protected readonly string moduleName;
        protected readonly uint modulePID;

        /// <summary>
        /// These settings are copied once from the configuration object in the constructor and stay
        /// fixed for the life of the window.
        /// </summary>
        private readonly ushort serverPort;
        private readonly bool displayUserInterface;
        private readonly bool usePerProcessConsoles;
        private readonly bool autoClose;
        private readonly bool startMinimized;
        /// <summary>
        /// Line limit for the text box; trimming starts only once the count reaches this value plus
        /// 100.
        /// </summary>
        private readonly uint maxLinesToDisplay;
        private readonly string defaultLogFolder;

        private readonly string systemConsoleTitle = "RTX64 System Console";
        private readonly string defaultFontName = "Consolas";

        /// <summary>
        /// Created in WindowLoaded, used for reads and writes only by ServerConnectionLoop, and
        /// disposed at the end of that loop.
        /// </summary>
        protected TcpClient client;
        protected NetworkStream stream;
        protected Process curProc;

        //for updating text on GUI every n msecs
        private string textToAppend;

        /// <summary>
        /// Sleep between polls of the GUI update task, which limits text box refreshes to about
        /// five per second.
        /// </summary>
        private int GuiUpdateInterval = 200; //msecs

        public delegate void UpdateTextDelegate();

        /// <summary>
        /// Lines in the text box plus newlines still waiting in textToAppend. It is recomputed on
        /// each output packet, set to 0 by Clear, and set to maxLinesToDisplay after a trim.
        /// </summary>
        private ulong CountOfLines = 0;

        /// <summary>
        /// Set by the output handler and by Clear; the polling task reads it and resets it before
        /// posting UpdateText.
        /// </summary>
        private bool TextHasChanged = false;

        internal FindWindow _findWindow;
        /// <summary>
        /// Set by both the window preview handlers and the text box's own mouse handlers; while it
        /// is true the poller posts no refresh, so output keeps building in textToAppend until
        /// release.
        /// </summary>
        public bool IsUserMouseDown;

        public MainWindow()
        {
            try
            {
                // The next line is needed so the Window will work with the PropertyChanged event
                DataContext = this;

                // The configuration object is disposed as soon as its values are copied into the
                // readonly fields.
                using (ServerConsole rtxCfg = new ServerConsole())
                {
                    displayUserInterface = rtxCfg.DisplayUserInterface;
                    usePerProcessConsoles = rtxCfg.UsePerProcessConsoles;
                    autoClose = rtxCfg.AutoClose;
                    startMinimized = rtxCfg.StartMinimized;
                    serverPort = rtxCfg.TCPPort;
                    maxLinesToDisplay = rtxCfg.DisplayBufferSize;
                    defaultLogFolder = rtxCfg.LogFolder;
                }

                // Must run before the word-wrap handlers below, because they act on MainTextbox,
                // which exists only after this call.
                InitializeComponent();

                curProc = Process.GetCurrentProcess();

                // Applies the stored wrap choice by calling the same handlers the checkbox uses,
                // with null event args.
                if (this.IsWordWrapOn == true)
                {
                    this.WordWrap_Checked(this, null);
                }
                else
                {
                    this.WordWrap_Unchecked(this, null);
                }

                // Index 0 is the executable path, so args[1] is the first real argument.
                string[] args = Environment.GetCommandLineArgs();

                // The first argument must match consoleCmdCookie exactly (case-sensitive); a
                // missing or different value requests application shutdown.
                if (args.Length < 2 || string.Compare(args[1], consoleCmdCookie) != 0)
                {
                    CloseApp();
                }

                // Per-process mode needs extra arguments; positions 2 and 4 are not read here.
                if (usePerProcessConsoles && args.Length > 2)
                {
                    // args[3] is TargetPID, args[5] is TargetName
                    _ = uint.TryParse(args[3], out modulePID);

                    // Used as given for the title; the text "UNKNOWN" anywhere in it leaves the
                    // name out of the title and save suffix.
                    moduleName = args[5];

                    if (modulePID == SystemConsoleFakePID) // PID 0xFFFEFFFE is for the "all embedded subsystem" console
                    {
                        this.Title = systemConsoleTitle;
                        this.saveTitle = "RTX64_System_Console";
                    }
                    else
                    {
                        // Window gets Title based on Subsystem ProcessID and Name
                        this.Title = moduleName.Contains("UNKNOWN") ? $"PID {modulePID}" : $"PID {modulePID} - {moduleName}";

                        // Example: PID 1234 and name "Demo.rtss" give the title "PID 1234 -
                        // Demo.rtss" and the suffix "PID-1234-Demo"; the name "UNKNOWN" gives "PID
                        // 1234" and "PID-1234".
                        this.saveTitle = moduleName.Contains("UNKNOWN") ? $"PID-{modulePID}" : $"PID-{modulePID}-{moduleName.Replace(".rtss", "")}";
                    }
                }
                else
                {
                    // Shared-console path: the default title is used and saveTitle stays null.
                    this.Title = defaultTitle;
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, including configuration reads and argument parsing, is
                // shown in a message box and followed by a shutdown request.
                System.Windows.MessageBox.Show(ex.Message);
                CloseApp();
            }
        }

        /// <summary>
        /// Empties the box and the line count under the lock but leaves textToAppend alone, so
        /// queued output still appears on the next flush; TextHasChanged makes the poller post that
        /// flush.
        /// </summary>
        private void ClearButtonClick(object sender, RoutedEventArgs e)
        {
            _textoutputLock.WaitOne();

            try
            {
                MainTextbox.Text = "";
                CountOfLines = 0;
                TextHasChanged = true;

                // Notifies subscribers of ClearTextEventHandler, passing this window as sender and
                // in the args.
                ClearTextEventHandler.RaiseClearTextEvent(this, new ClearTextEventArgs(this));
            }
            finally
            {
                _textoutputLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke from the polling task, moving all queued text
        /// into the box in one step.
        /// </summary>
        public void UpdateText()
        {
            _textoutputLock.WaitOne();

            try
            {
                // If the box holds only whitespace, it is replaced rather than appended to; for
                // example, a box holding a lone line break becomes exactly the queued text.
                if (string.Compare(this.MainTextbox.Text.Trim(), string.Empty) == 0)
                {
                    this.MainTextbox.Text = this.textToAppend;
                }
                else
                {
                    this.MainTextbox.AppendText(this.textToAppend);
                }

                // Emptied under the same lock, so text queued by the output handler after this
                // flush waits for the next one.
                this.textToAppend = "";
            }
            finally { _textoutputLock.ReleaseMutex(); }
        }

        private void CloseApp()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Every diagnostic message in the receive path passes through here.
        /// </summary>
        private void LogDebug(string msg)
        {
        }

        /// <summary>
        /// Decodes a payload buffer by packet type. A false result tells the caller to skip the
        /// packet. Output payloads are an 8-byte character count followed by that many UTF-16 code
        /// units; terminate payloads are a 4-byte PID; stop payloads carry no fields.
        /// </summary>
        private ConsolePayload BytesToPayload(byte[] inputBytes, PacketType type, out bool result)
        {
            ConsolePayload fromServer = new ConsolePayload();
            int currentByteToRead = 0;

            MemoryStream ms = new MemoryStream(inputBytes);
            // The Unicode encoding affects only character reads; the numeric reads below are
            // little-endian regardless.
            BinaryReader br = new BinaryReader(ms, System.Text.Encoding.Unicode);

            // All three sub-payloads are attached to the result whatever the type, so the ones not
            // filled keep their default values.
            ConsoleConnectPayload ccPayload = new ConsoleConnectPayload();
            ProcessOutputPayload poPayload = new ProcessOutputPayload();
            ProcessTerminatedPayload ptPayload = new ProcessTerminatedPayload();

            switch (type)
            {
                // A connect payload sent by the server is never decoded; the false result makes
                // the caller skip the packet.
                case PacketType.ConsoleConnect:
                    result = false;
                    return fromServer;

                case PacketType.ProcessOutput:
                    // The count field needs 8 bytes, so shorter buffers are rejected before
                    // ReadUInt64.
                    currentByteToRead += 8;
                    if (currentByteToRead > inputBytes.Length)
                    {
                        MessageBox.Show("Packet attempted to read beyond byte array, reading failed");
                        result = false;
                        return fromServer;
                    }
                    ulong popCharCount = br.ReadUInt64();
                    LogDebug(string.Format("BytesToPayload... popCharCount: {0}", popCharCount));

                    // Each character takes 2 bytes. Example: an 18-byte buffer leaves 10 bytes
                    // after the count, so at most 5 characters fit and a count of 6 is rejected.
                    if (popCharCount > (ulong)(inputBytes.Length - currentByteToRead) / 2)
                    {
                        MessageBox.Show("Packet attempted to read beyond byte array, reading failed");
                        result = false;
                        return fromServer;
                    }

                    // The int cast cannot overflow here, because the count was just bounded by
                    // half the buffer length.
                    int popByteCount = 2 * (int)popCharCount;
                    byte[] stringBytes = br.ReadBytes(popByteCount);
                    currentByteToRead += popByteCount;

                    // Decoded as UTF-16 little-endian, matching the 2-bytes-per-character check
                    // above.
                    string popProcOutput = System.Text.Encoding.Unicode.GetString(stringBytes);
                    LogDebug("BytesToPayload... popProcOutput: " + popProcOutput);

                    poPayload.characterCount = popCharCount;
                    poPayload.processOutput = popProcOutput;
                    break;

                case PacketType.ProcessTerminated:
                    // The PID field needs 4 bytes, so shorter buffers are rejected.
                    currentByteToRead += 4;
                    if (currentByteToRead > inputBytes.Length)
                    {
                        MessageBox.Show("Packet attempted to read beyond byte array, reading failed");
                        result = false;
                        return fromServer;
                    }
                    uint ptpID = br.ReadUInt32();
                    LogDebug(string.Format("BytesToPayload... ptpID: {0}", ptpID));
                    ptPayload.PID = ptpID;
                    break;

                // A stop packet has no fields to read but still reports success.
                case PacketType.SubsystemStop:
                    break;
            }

            fromServer.consoleConnectPayload = ccPayload;
            fromServer.processOutputPayload = poPayload;
            fromServer.processTerminatedPayload = ptPayload;

            // The reader is disposed before its memory stream is closed.
            br.Dispose();
            ms.Close();

            result = true;
            return fromServer;
        }

        /// <summary>
        /// Event handler for window load. It connects to the server, restores the saved font and
        /// window mode, runs the receive loop on a worker thread, and then decides whether to close
        /// the application.
        /// </summary>
        public async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Window-level preview handlers mark a mouse press anywhere in the window, so the
            // poller holds refreshes during clicks on any control.
            this.PreviewMouseDown += Window_PreviewMouseDown;
            this.PreviewMouseUp += Window_PreviewMouseUp;

            try
            {
                // Connects to loopback on the configured port with blocking reads; a failure is
                // reported and shutdown is requested.
                client = new TcpClient("127.0.0.1", serverPort);
                client.Client.Blocking = true;
                stream = client.GetStream();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to connect to RTX64Server on port {serverPort}: " + ex.Message);
                CloseApp();
            }

            // load font recorded as last used for textbox
            var fontFamily = RTX64Console.Properties.Settings.Default.FontNameSetting;
            // IndexOf returns -1 when the stored name is not in the list, which clears the
            // selection, while the Text assignment still shows the stored name.
            this.FontComboBox.SelectedIndex = this.FontComboBox.Items.IndexOf(fontFamily);
            FontComboBox.Text = fontFamily;
            // The stored size is cast to float; the size list selection stays cleared if no item
            // equals that value.
            float sizeInPts = (float)RTX64Console.Properties.Settings.Default.FontSizeSetting;
            this.FontSizeComboBox.SelectedIndex = this.FontSizeComboBox.Items.IndexOf(sizeInPts);
            FontSizeComboBox.Text = sizeInPts.ToString();
            // MainTextbox is a Windows Forms control, so it takes a System.Drawing.Font rather
            // than WPF font properties.
            this.MainTextbox.Font = new Drawing.Font(fontFamily, sizeInPts);

            // Hiding the interface also minimizes the window, and it removes the taskbar button
            // below, so nothing of the window stays visible.
            if (startMinimized || !displayUserInterface)
            {
                LogDebug("WindowLoaded... minimizing window");

                this.WindowState = WindowState.Minimized;
            }

            if (!displayUserInterface)
            {
                LogDebug("WindowLoaded... hiding user interface");

                this.ShowInTaskbar = false;
            }

            // ServerConnectionLoop is async void and its reads block, so this task completes once
            // the read loop has ended and the method reaches its await on the poller or returns.
            await Task.Run(() => ServerConnectionLoop());

            // Example: with per-process consoles and auto close both on, a terminate packet or a
            // lost connection ends the app; with either off, only a stop packet closes it.
            if ((autoClose && usePerProcessConsoles) || subsysStop)
            {
                CloseApp();
            }
        }

        /// <summary>
        /// Sends the connect packet, then reads packets until the connection ends, a fatal packet
        /// arrives or breakLoop is set; it also starts and stops the GUI polling task.
        /// </summary>
        private async void ServerConnectionLoop()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;

            // Captured by the polling lambda, so setting it here stops both the read loop and the
            // poller.
            var breakLoop = false;

            // Created cold and started only after the connect packet is written. Each tick it
            // waits for the previous posting task, then posts UpdateText if text has changed and
            // no mouse button is held.
            var taskQuerying = new Task(async () =>
            {
                UpdateTextDelegate textDelegate = new UpdateTextDelegate(UpdateText);
                Task TaskUpdatingGui = null;
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                while (!breakLoop)
                {
                    Thread.Sleep(GuiUpdateInterval);

                    if (!IsUserMouseDown)
                    {
                        // TaskUpdatingGui only wraps the BeginInvoke call, so this waits for the
                        // post to be queued, not for UpdateText to finish.
                        if (TaskUpdatingGui != null && TaskUpdatingGui.Status != TaskStatus.RanToCompletion) 
                            await TaskUpdatingGui;

                        if (TextHasChanged)
                        {
                            // Cleared before posting, so output that arrives during the flush sets
                            // it again and is picked up on the next tick.
                            TextHasChanged = false;
                            TaskUpdatingGui = Task.Run(() => MainTextbox.BeginInvoke(textDelegate));
                        }
                    }
                    //these never end until breakLoop or a fatal error is encountered
                }
            });

            bool result = false;

            try
            {
                try
                {
                    // Carries modulePID, which is 0 unless per-process mode parsed a PID.
                    ConsoleConnectPayload ourPayload = new ConsoleConnectPayload(modulePID);

                    // Each header field is a 4-byte value in machine byte order, written in this
                    // order: magic, version, sender, sender PID, payload size, packet type. Six
                    // fields make the same 24-byte header that is parsed on receive.
                    byte[] magic = BitConverter.GetBytes(packetMagicNumber);
                    stream.Write(magic, 0, magic.Length);

                    byte[] version = BitConverter.GetBytes(prodVersion);
                    stream.Write(version, 0, version.Length);

                    byte[] sender = BitConverter.GetBytes((uint)Sender.Console);
                    stream.Write(sender, 0, sender.Length);

                    byte[] senderPID = BitConverter.GetBytes(curProc.Id);
                    stream.Write(senderPID, 0, senderPID.Length);

                    // The declared size comes from the marshaled layout of the payload struct.
                    byte[] payloadSize = BitConverter.GetBytes(Marshal.SizeOf(ourPayload));
                    stream.Write(payloadSize, 0, payloadSize.Length);

                    byte[] packetType = BitConverter.GetBytes((uint)PacketType.ConsoleConnect);
                    stream.Write(packetType, 0, packetType.Length);


                    // The connect payload body is this PID alone.
                    byte[] consolePID = BitConverter.GetBytes(ourPayload.PID);
                    stream.Write(consolePID, 0, consolePID.Length);

                    //poke the GUI update task once should be enough...
                    taskQuerying.Start();

                    // Each pass reads exactly one packet: a fixed header, then PayloadSize bytes
                    // of body.
                    while (true)
                    {
                        ServerPacket deserialized = new ServerPacket();

                        // Recieved packets have a 24 byte header that needs to be parsed
                        byte[] buffer = new byte[24];

                        int bytesRead = 0;

                        // Read may return fewer bytes than asked, so this keeps reading until all
                        // 24 header bytes arrive.
                        while (bytesRead < 24)
                        {
                            int bytesReadThisCall = stream.Read(buffer, bytesRead, 24 - bytesRead);
                            bytesRead += bytesReadThisCall;
                            
                            // Zero bytes: the server has closed the connection
                            if (bytesReadThisCall == 0)
                                break;
                        }

                        // A partial header means the connection closed mid-packet, which ends the
                        // loop.
                        if (bytesRead < 24)
                            break;

                        // Fields are read in the same order the connect packet writes them.
                        BinaryReader reader = new BinaryReader(new MemoryStream(buffer));


                        deserialized.MagicNumber = reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: Magic Number: {deserialized.MagicNumber}");
                        // A wrong magic number is reported and ends the loop, which leads to the
                        // socket being closed.
                        if (deserialized.MagicNumber != packetMagicNumber)
                        {
                            MessageBox.Show($"Invalid protocol magic number received\nReceived {deserialized.MagicNumber} instead of {packetMagicNumber}");
                            break;
                        }

                        // Version, sender and sender PID are read to keep the position correct but
                        // are not checked.
                        deserialized.Version = reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: Version: {deserialized.Version}");
                        deserialized.Sender = (Sender)reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: Sender: {deserialized.Sender}");
                        deserialized.SenderPID = reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: SenderPID: {deserialized.SenderPID}");
                        deserialized.PayloadSize = reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: PayloadSize: {deserialized.PayloadSize}");
                        deserialized.PacketType = (PacketType)reader.ReadUInt32();
                        LogDebug($"...ServerConnectionLoop: PacketType: {deserialized.PacketType}");

                        // A default payload covers packets with no body, such as a stop packet
                        // with PayloadSize 0.
                        deserialized.Payload = new ConsolePayload();

                        if (deserialized.PayloadSize != 0)
                        {
                            // Example: an output packet with 5 characters declares PayloadSize 18,
                            // which is 8 count bytes plus 10 text bytes.
                            byte[] payloadBuffer = new byte[deserialized.PayloadSize];

                            int readPosition = 0;

                            while (readPosition < deserialized.PayloadSize)
                            {
                                int bytesReadThisCall = stream.Read(payloadBuffer, readPosition, (int)deserialized.PayloadSize - readPosition);
                                readPosition += bytesReadThisCall;

                                if (bytesReadThisCall == 0)
                                    break;
                            }

                            // A short body means the connection closed, which ends the loop.
                            if (readPosition < deserialized.PayloadSize)
                                break;

                            deserialized.Payload = BytesToPayload(payloadBuffer, deserialized.PacketType, out result);

                            // The body was fully consumed before decoding, so skipping a bad
                            // packet leaves the stream aligned on the next header.
                            if (result == false)
                                continue;
                        }

                        switch (deserialized.PacketType)
                        {
                            // Only a connect packet with no body reaches here, since a body makes
                            // BytesToPayload fail and the packet is skipped. The break leaves just
                            // the switch, so reading continues after the message.
                            case PacketType.ConsoleConnect:
                                // The console was sent a connect message
                                // This will almost 100% be an error
                                System.Windows.MessageBox.Show("Console has received a ConsoleConnect packet, terminating now");
                                break;

                            case PacketType.ProcessOutput:
                                // Desired behavior: In a multi-module app, to have console owned by same process as
                                // subsystem receive all console output, in order

                                // The text box belongs to the UI thread
                                Dispatcher.Invoke(() =>
                                {
                                    // Dispatcher.Invoke is synchronous, so the reader waits until
                                    // this text is queued, which keeps output in packet order.
                                    this._textoutputLock.WaitOne();

                                    try
                                    {
                                        string txtBuffer = deserialized.Payload.processOutputPayload.processOutput;

                                        // Normalizes line endings: "a\r\nb\nc" first becomes
                                        // "a\nb\nc", and each \n then becomes Environment.NewLine,
                                        // so CRLF input is not doubled.
                                        txtBuffer = txtBuffer.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

                                        // Text is only queued here; the polling task's UpdateText
                                        // writes it into the box.
                                        textToAppend += txtBuffer;

                                        // Box lines plus newlines in queued text, so the count
                                        // covers output not yet shown.
                                        CountOfLines = (ulong)MainTextbox.Lines.Length + (ulong)textToAppend.Count(x => x == '\n');

                                        // The 100-line margin batches trims. Example: with a limit
                                        // of 1000, nothing is trimmed until the count reaches
                                        // 1100.
                                        if (CountOfLines >= maxLinesToDisplay + 100)
                                        {
                                            // Finds the (CountOfLines - maxLinesToDisplay)-th
                                            // newline in the box. With a count of 1100 and a limit
                                            // of 1000, the scan stops at the 100th newline, and
                                            // pos is that newline's index.
                                            ulong num = 0;
                                            int pos = 0;
                                            foreach (char item in MainTextbox.Text)
                                            {
                                                if (item == '\n')
                                                {
                                                    ++num;
                                                }

                                                if (num == CountOfLines - maxLinesToDisplay)
                                                {
                                                    break;
                                                }

                                                ++pos;
                                            }

                                            // If the box has too few newlines, pos reaches
                                            // Text.Length and nothing is removed; pos 0 also
                                            // removes nothing.
                                            if (pos > 0 && pos < MainTextbox.Text.Length)
                                            {
                                                MainTextbox.SuspendLayout();
                                                // Selecting through pos + 1 includes the newline
                                                // itself, so whole lines are deleted from the start,
                                                // and the caret then moves to the end so the view
                                                // follows new output.
                                                MainTextbox.Select(0, pos + 1);
                                                MainTextbox.SelectedText = "";
                                                MainTextbox.SelectionStart = MainTextbox.Text.Length;
                                                MainTextbox.SelectionLength = 0;
                                                MainTextbox.ScrollToCaret();
                                                MainTextbox.ResumeLayout();
                                                // Set to the limit even though some of the counted
                                                // lines may still be waiting in textToAppend.
                                                CountOfLines = maxLinesToDisplay;
                                            }
                                        }

                                        // Tells the poller a flush is due, whether or not a trim
                                        // happened.
                                        TextHasChanged = true;
                                    }
                                    finally
                                    {
                                        _textoutputLock.ReleaseMutex();
                                    }
                                });
                                break;

                            case PacketType.ProcessTerminated:
                                // If we are using per-process consoles, and console is autoclose, let's close this console
                                if (usePerProcessConsoles && autoClose)
                                {
                                    breakLoop = true;
                                }
                                else
                                {
                                    // In all other cases (auto close false, use per process console false)
                                    // we'll just stay open, showing text
                                }
                                break;

                            // Only one version of this Console application will ever be invoked for either per process or whole subsystem,
                            // so should be no ambiguity about what to do, although here, display will be extended to "shut everything down"
                            case PacketType.SubsystemStop:
                                // subsysStop makes WindowLoaded close the app once this loop
                                // returns.
                                subsysStop = true;
                                breakLoop = true;
                                break;
                        }

                        // Checked after the switch, so the current packet is fully handled before
                        // the loop exits.
                        if (breakLoop)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Socket failures, such as a Read on a reset connection, are reported here and
                    // end the loop.
                    MessageBox.Show(ex.Message);
                }
            }
            finally
            {
                // Set on every exit path so the poller stops; the poller is awaited only if it was
                // started, and it stays in the Created state when a connect write failed.
                breakLoop = true;
                if (taskQuerying.Status != TaskStatus.Created)
                    await taskQuerying;
            }

            // The stream is disposed before the client is closed; both can be null if the
            // connection attempt failed.
            stream?.Dispose();
            client?.Close();
        }

        /// <summary>
        /// Applies the chosen name with the stored size and saves it; if building the font throws,
        /// it falls back to defaultFontName and stores that name instead. Settings are saved in
        /// both cases.
        /// </summary>
        private void FontComboBox_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                var fontFamily = FontComboBox.Text;
                RTX64Console.Properties.Settings.Default.FontNameSetting = fontFamily;
                MainTextbox.Font = new Drawing.Font(fontFamily, (float)RTX64Console.Properties.Settings.Default.FontSizeSetting);
            }
            catch (Exception)
            {
                MessageBox.Show($"Unable to find {FontComboBox.SelectedItem}, setting font to {defaultFontName}.");
                MainTextbox.Font = new Drawing.Font(defaultFontName, (float)RTX64Console.Properties.Settings.Default.FontSizeSetting);
                RTX64Console.Properties.Settings.Default.FontNameSetting = defaultFontName;
            }

            RTX64Console.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Only text that parses as a float is applied and saved; anything else leaves the current
        /// font and setting unchanged.
        /// </summary>
        private void FontSizeComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (float.TryParse(FontSizeComboBox.Text, out float parsedVal))
            {
                MainTextbox.Font = new Drawing.Font(RTX64Console.Properties.Settings.Default.FontNameSetting, parsedVal);
                RTX64Console.Properties.Settings.Default.FontSizeSetting = parsedVal;
                RTX64Console.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Paging and arrow keys move focus to the text box so it scrolls. Home and End move the
        /// caret to the start or end and scroll there. Enter repeats a search when an open find
        /// window has text. Ctrl+F opens the find window, but only with Control alone held, so
        /// Ctrl+Shift+F does not match.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.PageUp) || e.Key.Equals(Key.PageDown) ||
                e.Key.Equals(Key.Up) || e.Key.Equals(Key.Down))
            {
                MainTextbox.Focus();
            }
            else if (e.Key.Equals(Key.Home))
            {
                MainTextbox.SelectionStart = 0;
                MainTextbox.ScrollToCaret();
            }
            else if (e.Key.Equals(Key.End))
            {
                MainTextbox.SelectionStart = MainTextbox.TextLength;
                MainTextbox.ScrollToCaret();
            }
            else if (e.Key.Equals(Key.Enter) && _findWindow != null && !string.IsNullOrWhiteSpace(_findWindow?.FindTextBox.Text))
            {
                if (_findWindow != null && !_findWindow.IsClosed)
                {
                    _findWindow.FindNextInstanceOfWord();
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key.Equals(Key.F))
            {
                ActivateFindWindow();
            }
        }

        /// <summary>
        /// Keeps one find window: a new one is made only when none exists or the last one closed.
        /// The new window is owned by this window, so it stays above it and closes with it.
        /// </summary>
        private void ActivateFindWindow()
        {
            if (_findWindow == null || _findWindow.IsClosed)
            {
                _findWindow = new FindWindow();
                _findWindow.Owner = this;
                _findWindow.Show();
                _findWindow.FindTextBox.Focus();
            }
            else
            {
                _findWindow.FindTextBox.Focus();
            }
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsUserMouseDown = true;
        }

        private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsUserMouseDown = false;
        }

        /// <summary>
        /// The default folder comes from configuration unless a remembered folder from an earlier
        /// save still exists. The default name uses the pattern ConsoleLog-yyyyMMdd-HHmmss, plus
        /// "-" and saveTitle when that is set.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = defaultLogFolder;
            var fileName = string.IsNullOrWhiteSpace(saveTitle) ? $"ConsoleLog-{DateTime.Now:yyyyMMdd-HHmmss}.txt" : $"ConsoleLog-{DateTime.Now:yyyyMMdd-HHmmss}-{saveTitle}.txt";

            if (Directory.Exists(RTX64Console.Properties.Settings.Default.SaveTextLogFolder))
            {
                filePath = RTX64Console.Properties.Settings.Default.SaveTextLogFolder;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Text Files(*.txt)|*.txt",
                FileName = fileName,
                RestoreDirectory = true,
                InitialDirectory = filePath
            };

            if (saveFileDialog.ShowDialog() == true)
            { 
                try
                {
                    // Saves only what the box shows; text still queued in textToAppend is not
                    // included.
                    File.WriteAllText(saveFileDialog.FileName, MainTextbox.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }

                var savedFileInfo = new FileInfo(saveFileDialog.FileName);
                // The folder is remembered only when it differs from the configured default,
                // ignoring case; a save into the default folder keeps any earlier remembered
                // folder.
                if (string.Compare(defaultLogFolder, savedFileInfo.Directory.FullName, StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    RTX64Console.Properties.Settings.Default.SaveTextLogFolder = savedFileInfo.Directory.FullName;
                    RTX64Console.Properties.Settings.Default.Save();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void FindButton_Click(object sender, RoutedEventArgs e)
        {
            ActivateFindWindow();
        }

        /// <summary>
        /// The text box is a Windows Forms control, so its own mouse events are handled here as
        /// well, since the WPF preview handlers above do not see them.
        /// </summary>
        private void MainTextbox_MouseDown(object sender, Forms.MouseEventArgs e)
        {
            IsUserMouseDown = true;
        }

        private void MainTextbox_MouseUp(object sender, Forms.MouseEventArgs e)
        {
            IsUserMouseDown = false;
        }

        private void WordWrap_Checked(object sender, RoutedEventArgs e)
        {
            // The null check allows the handler to be raised before the text box exists.
            if (MainTextbox != null)
            {
                this.MainTextbox.WordWrap = true;
                // Wrapped lines never exceed the width, so only a vertical scroll bar is shown;
                // unwrapped text below gets both scroll bars.
                this.MainTextbox.ScrollBars = Forms.ScrollBars.Vertical;
            }
        }

        private void WordWrap_Unchecked(object sender, RoutedEventArgs e)
        {
            if (MainTextbox != null)
            {
                this.MainTextbox.WordWrap = false;
                this.MainTextbox.ScrollBars = Forms.ScrollBars.Both;
            }
        }
    }
}
