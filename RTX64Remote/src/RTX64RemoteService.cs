/*
 * Hosts a SOAP endpoint for RtRemoteDebug.RtService over BasicHttpBinding, with its address, port,
 * timeouts and sizes read from an HKLM registry key each time a property is read. OnStart turns on
 * optional trace logging, then starts the listener only when the registry enable value is 1 or
 * more. Custom commands 128–132 from the service control manager start or stop the listener,
 * republish its URI or toggle logging. StartListener first stops any open host and refuses to open
 * on a port that already has a TCP listener. It then adds WS-Discovery and metadata publishing,
 * and reports the address:port or an error in a registry value and on the message bus. serviceHost
 * and baseAddress are the state shared by start, stop and the custom commands.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Discovery;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using RTX64MessageBusManaged;

namespace RTX64Remote {
  public partial class
    RTX64RemoteService : ServiceBase {
    /// <summary>
    /// Windows delivers only user-defined commands in the range 128–255 to a service, which is why
    /// these codes start at 128.
    /// </summary>
    public enum ServiceCustomCommands {
      CommandDisable = 128,
      CommandEnable = 129,
      CommandUpdateUri = 130,
      CommandEnableLog = 131,
      CommandDisableLog = 132
    }

    /// <summary>
    /// Null whenever no listener is open; StopListener uses this to do nothing on repeated calls.
    /// </summary>
    public ServiceHost serviceHost = null;
    /// <summary>
    /// Not cleared by StopListener, so CommandUpdateUri can still publish the URI of the last host
    /// created.
    /// </summary>
    public Uri baseAddress;
    /// <summary>
    /// Gates LogMsg. CommandDisableLog clears it but leaves LogListener attached, so a later
    /// LogInit turns logging back on without adding a second listener.
    /// </summary>
    private Boolean LogEnable = false;
    private TextWriterTraceListener LogListener = null;
    private const String Rtx64KeyPath = "Software\\RennoLix\\RTX64";
    private const String RemoteDebuggerPortVal = "RemoteDebuggerPort";
    private const String RemoteDebuggerNameVal = "RemoteDebuggerName";
    private const String RemoteDebuggerEnableVal = "RemoteDebuggerEnable";
    private const String RemoteDebuggerUriInUseVal = "RemoteDebuggerUriInUse";
    private const String RemoteDebuggerSendTimeoutVal = "RemoteDebuggerSendTimeout";
    private const String RemoteDebuggerOpenTimeoutVal = "RemoteDebuggerOpenTimeout";
    private const String RemoteDebuggerCloseTimeoutVal = "RemoteDebuggerCloseTimeout";
    private const String RemoteDebuggerReceiveTimeoutVal = "RemoteDebuggerReceiveTimeout";
    private const String RemoteDebuggerMaxBufferPoolSizeVal = "RemoteDebuggerMaxBufferPoolSize";
    private const String RemoteDebuggerMaxReceivedMessageSizeVal = "RemoteDebuggerMaxReceivedMessageSize";
    /// <summary>
    /// Used only when the port value is absent from the registry.
    /// </summary>
    private const UInt32 RemoteDebuggerDefaultHostPort = 31094;
    /// <summary>
    /// These backing fields are overwritten by every read of the matching property, so they hold
    /// the last value fetched, not a cache.
    /// </summary>
    private static UInt32 _RemoteDebuggerHostPort = 0;
    private static String _RemoteDebuggerHostName;
    private static Boolean _RemoteDebuggerHostEnable = false;
    private static UInt32 _RemoteDebuggerSendTimeout = 0;
    private static UInt32 _RemoteDebuggerOpenTimeout = 0;
    private static UInt32 _RemoteDebuggerCloseTimeout = 0;
    private static UInt32 _RemoteDebuggerReceiveTimeout = 0;
    private static UInt32 _RemoteDebuggerMaxBufferPoolSize = 0;
    private static UInt32 _RemoteDebuggerMaxReceivedMessageSize = 0;

    /// <summary>
    /// Each timeout and size property rereads the registry on every access. A missing, non-numeric
    /// or negative value leaves 0 from TryParse, which StartListener treats as keeping the binding
    /// default. For example, "5" gives 5 and "abc" gives 0.
    /// </summary>
    private static UInt32 RemoteDebuggerSendTimeout {
      get {
        _RemoteDebuggerSendTimeout = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerSendTimeoutVal), out _RemoteDebuggerSendTimeout);
        return _RemoteDebuggerSendTimeout;
      }
    }
    private static UInt32 RemoteDebuggerOpenTimeout {
      get {
        _RemoteDebuggerOpenTimeout = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerOpenTimeoutVal), out _RemoteDebuggerOpenTimeout);
        return _RemoteDebuggerOpenTimeout;
      }
    }
    private static UInt32 RemoteDebuggerCloseTimeout {
      get {
        _RemoteDebuggerCloseTimeout = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerCloseTimeoutVal), out _RemoteDebuggerCloseTimeout);
        return _RemoteDebuggerCloseTimeout;
      }
    }
    private static UInt32 RemoteDebuggerReceiveTimeout {
      get {
        _RemoteDebuggerReceiveTimeout = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerReceiveTimeoutVal), out _RemoteDebuggerReceiveTimeout);
        return _RemoteDebuggerReceiveTimeout;
      }
    }
    private static UInt32 RemoteDebuggerMaxBufferPoolSize {
      get {
        _RemoteDebuggerMaxBufferPoolSize = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerMaxBufferPoolSizeVal), out _RemoteDebuggerMaxBufferPoolSize);
        return _RemoteDebuggerMaxBufferPoolSize;
      }
    }
    private static UInt32 RemoteDebuggerMaxReceivedMessageSize {
      get {
        _RemoteDebuggerMaxReceivedMessageSize = 0;
        UInt32.TryParse(GetRegValue(RemoteDebuggerMaxReceivedMessageSizeVal), out _RemoteDebuggerMaxReceivedMessageSize);
        return _RemoteDebuggerMaxReceivedMessageSize;
      }
    }
    /// <summary>
    /// An absent value gives the default 31094, while a present but non-numeric value leaves 0 from
    /// TryParse.
    /// </summary>
    private static UInt32 RemoteDebuggerHostPort {
      get {
        String value = GetRegValue(RemoteDebuggerPortVal);
        if (value == null) {
          _RemoteDebuggerHostPort = RemoteDebuggerDefaultHostPort;
          return _RemoteDebuggerHostPort;
        }
        UInt32.TryParse(value, out _RemoteDebuggerHostPort);
        return _RemoteDebuggerHostPort;
      }
    }
    private static String RemoteDebuggerHostName {
      get {
        _RemoteDebuggerHostName = GetRegValue(RemoteDebuggerNameVal);
        IPAddress ipaddr;
        if (IPAddress.TryParse(_RemoteDebuggerHostName,
            out ipaddr) && !IPAddress.IsLoopback(ipaddr)) {
          return _RemoteDebuggerHostName;
        } else {
          _RemoteDebuggerHostName = GetLocalIPv4(NetworkInterfaceType.Ethernet);
          if (String.IsNullOrEmpty(_RemoteDebuggerHostName)) {
            _RemoteDebuggerHostName = GetLocalIPv4(NetworkInterfaceType.Wireless80211);
          }
        }
        return _RemoteDebuggerHostName;
      }
    }
    /// <summary>
    /// Any value that converts to 1 or more enables the listener; a missing or empty value leaves
    /// it disabled.
    /// </summary>
    private static Boolean RemoteDebuggerHostEnable {
      get {
        _RemoteDebuggerHostEnable = false;
        var value = GetRegValue(RemoteDebuggerEnableVal);
        if (!String.IsNullOrEmpty(value)) {
          if (Convert.ToInt32(value) >= 1) {
            _RemoteDebuggerHostEnable = true;
          }
        }
        return _RemoteDebuggerHostEnable;
      }
    }
    /// <summary>
    /// Holds "address:port" while listening and an empty string after StopListener.
    /// </summary>
    private static String RemoteDebuggerHostUriInUse { get; set; }

    public RTX64RemoteService() {
      InitializeComponent();
    }

    /// <summary>
    /// Console path from Main: OnStart gets null arguments, which it does not read, then the call
    /// blocks until Enter and runs OnStop.
    /// </summary>
    internal void testservice() {
      this.OnStart(null);
      Console.ReadLine();
      this.OnStop();
    }

    /// <summary>
    /// Walks the interfaces in enumeration order and returns the first IPv4 unicast address of the
    /// first up adapter of the given type that has a gateway. It returns an empty string when no
    /// adapter qualifies.
    /// </summary>
    internal static String GetLocalIPv4(NetworkInterfaceType _type) {
      String output = "";
      // Find a host interface that is Ethernet/Wireless with a connection and a Gateway
      foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces()) {
        if ((item.NetworkInterfaceType == _type) &&
            (item.OperationalStatus == OperationalStatus.Up)) {
          IPInterfaceProperties adapterProperties = item.GetIPProperties();
          // Up adapters without a gateway are skipped, and so is one that has a gateway but no
          // IPv4 address, because output stays empty and the loop goes on.
          if (adapterProperties.GatewayAddresses.FirstOrDefault() != null) {
            // We are looking for only the IPv4 address
            foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses) {
              if (ip.Address.AddressFamily == AddressFamily.InterNetwork) {
                output = ip.Address.ToString();
                break;
              }
            }
          }
        }
        // Found address, break out of the loop
        if (output != "") {
          break;
        }
      }
      return output;
    }

    /// <summary>
    /// Opens the 64-bit registry view explicitly, so the key is read from the same place whatever
    /// the process bitness. It returns the value as text, or null when the value is missing or any
    /// step throws; a missing key also ends in null through the catch.
    /// </summary>
    private static String GetRegValue(String RegVal) {
      String result = null;
      try {
        var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (null != hklm) {
          using (hklm) {
            using (var subkey = hklm.OpenSubKey(Rtx64KeyPath)) {
              var getValue = subkey.GetValue(RegVal);
              if (getValue != null) {
                result = getValue.ToString();
              }
              return result;
            }
          }
        }
      } catch (Exception) {
        return result;
      }
      return result;
    }

    /// <summary>
    /// Writes a string only when the value already exists under the key, so it never creates one,
    /// and any error is swallowed.
    /// </summary>
    private static void SetRegValue(String RegVal, String RegData) {
      try {
        var res = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + Rtx64KeyPath, RegVal, null);
        if (res != null) {
          Registry.SetValue("HKEY_LOCAL_MACHINE\\" + Rtx64KeyPath, RegVal, RegData, RegistryValueKind.String);
        }
      } catch (Exception) {
      }
    }

    // This routine will enable logging and is controlled by a REG_VAL. Was originally
    // used for debugging the initial service, but kept in the code for debugging.
    private void LogInit() {
      // Logging is turned on when the LogRTX64Remote value exists, whatever its data.
      if (LogEnable == false) {
        if (GetRegValue("LogRTX64Remote") != null) {
          Trace.AutoFlush = true;
          // The log file goes in the Personal folder of the account the process runs under.
          String path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
          // Created once and reused across disable and enable cycles, so the file is never opened
          // by a second listener.
          if (LogListener == null) {
            LogListener = new TextWriterTraceListener(path + "\\RTX64RemoteLog.txt");
            Trace.Listeners.Add(LogListener);
          }
          LogEnable = true;
          LogMsg("Logging Enable");
        }
      }
    }

    private void LogMsg(String Message) {
      if (LogEnable) {
        // Each line holds the service name, a local time stamp and the message.
        String value = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
        Trace.WriteLine(this.ServiceName + " " + value + " : " + Message);
      }
    }

    // This routine sends a notification message on the message bus
    private static void SendToMessageBus(String msg, Int32 iconType) {
      // The struct is copied into unmanaged memory sized by Marshal.SizeOf for RtmbSend. The
      // finally block frees that memory even if the send throws.
      NotifyMessage notifyMessage = new NotifyMessage() {
        Title = "RTX64 Remote Debugger",
        Body = msg,
        IconType = iconType,
      };
      int size = Marshal.SizeOf(notifyMessage);
      IntPtr pNotifyMessage = Marshal.AllocHGlobal(size);
      Marshal.StructureToPtr(notifyMessage, pNotifyMessage, true);
      try {
          MessageBusAPIs.RtmbSend(
              0, 
              RTMB_MESSAGE_TYPE.RTMB_MSG_NOTIFY, 
              (UInt64)size,
              pNotifyMessage, 
              true);
      } finally {
          Marshal.FreeHGlobal(pNotifyMessage);
      }
    }

    // This routine is used to check if the SOAP port number is already in used. If this routine
    // evaluates true then probally the application is listening for WSDL requects to that port.
    protected bool IsPortInUse(int port) {
      // Matches on port number alone across the active TCP listeners of every local address.
      bool inUse = false;
      IPEndPoint[] endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
      foreach (IPEndPoint endPoint in endPoints) {
        if (endPoint.Port == port) {
          inUse = true;
          break;
        }
      }
      return inUse;
    }

    // This routine will create the SOAP Connection for listening.
    protected void StartListener() {
      LogMsg("Start listening");

      // Both values are read from the registry at call time, so registry edits take effect on the
      // next OnStart or CommandEnable.
      var port = RemoteDebuggerHostPort.ToString();
      var address = RemoteDebuggerHostName;

      if (String.IsNullOrEmpty(port)) {
        port = "7976";
      }
      if (String.IsNullOrEmpty(address)) {
        address = "127.0.0.1";
      }

      // Closing the old host first lets a repeated CommandEnable replace the listener. It also
      // frees this service's own port before the in-use check, so that port is not counted against
      // it.
      StopListener();
      // When the port is taken, the message goes into the in-use registry value and no host is
      // created.
      if (IsPortInUse(Int32.Parse(port))) {
        var msg = "Remote debugger port number " + port + " in use";
        SetRegValue(RemoteDebuggerUriInUseVal, msg);
        return;
      }

      baseAddress = new Uri(
        String.Format("http://{0}:{1}/Rtx64Srv/Rtx64Dbg/{2}/", address, port, System.Guid.NewGuid().ToString())
      );

      serviceHost = new ServiceHost(typeof(RtRemoteDebug.RtService), baseAddress);
      if (serviceHost == null) {
        return;
      }
      try {
        BasicHttpBinding debugBinding = new BasicHttpBinding();
        // Registry timeouts are in minutes: a value of 5 gives TimeSpan(0, 5, 0), which is five
        // minutes, and 0 keeps the BasicHttpBinding default.
        if (RemoteDebuggerOpenTimeout != 0) {
          debugBinding.OpenTimeout = new TimeSpan(0, (Int32)RemoteDebuggerOpenTimeout, 0);
        }
        if (RemoteDebuggerCloseTimeout != 0) {
          debugBinding.CloseTimeout = new TimeSpan(0, (Int32)RemoteDebuggerCloseTimeout, 0);
        }
        if (RemoteDebuggerReceiveTimeout != 0) {
          debugBinding.ReceiveTimeout = new TimeSpan(0, (Int32)RemoteDebuggerReceiveTimeout, 0);
        }
        if (RemoteDebuggerSendTimeout != 0) {
          debugBinding.SendTimeout = new TimeSpan(0, (Int32)RemoteDebuggerSendTimeout, 0);
        }
        // Sizes are in bytes, and 0 keeps the binding default.
        if (RemoteDebuggerMaxBufferPoolSize != 0) {
          debugBinding.MaxBufferPoolSize = RemoteDebuggerMaxBufferPoolSize;
        }
        if (RemoteDebuggerMaxReceivedMessageSize != 0) {
          debugBinding.MaxReceivedMessageSize = RemoteDebuggerMaxReceivedMessageSize;
        }

        // A single endpoint can handle all configured methods
        serviceHost.AddServiceEndpoint(typeof(RtRemoteDebug.IRtService), debugBinding, string.Empty);

        // Here we enable WS Discovery Connection so WSDL Client type can find us if
        // the networking is open between them
        ServiceDiscoveryBehavior dis = new ServiceDiscoveryBehavior();
        // Behaviors and endpoints must be added before Open. The discovery behavior announces the
        // service over UDP, and the UDP discovery endpoint answers probes from clients.
        serviceHost.Description.Behaviors.Add(dis);
        dis.AnnouncementEndpoints.Add(new UdpAnnouncementEndpoint());
        serviceHost.Description.Endpoints.Add(new UdpDiscoveryEndpoint());

        // Add MEX End point for Meta data exchange
        System.ServiceModel.Description.ServiceMetadataBehavior smb =
          serviceHost.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>();
        // Reuses a metadata behavior already on the host, or else creates one. HttpGetEnabled
        // publishes the WSDL by HTTP GET at the base address.
        if (smb == null) {
          smb = new System.ServiceModel.Description.ServiceMetadataBehavior();
        }
        smb.HttpGetEnabled = true;
        serviceHost.Description.Behaviors.Add(smb);

        // Enable the host
        serviceHost.Open();
        // The in-use value and the bus notice are written only after Open succeeds, so a failed
        // open never advertises an address.
        RemoteDebuggerHostUriInUse = address + ":" + port;
        SetRegValue(RemoteDebuggerUriInUseVal, RemoteDebuggerHostUriInUse);
        LogMsg("Published Uri at " + baseAddress.ToString());
        SendToMessageBus("Start listening at \n" + RemoteDebuggerHostUriInUse, (Int32)MessageIcon.Information);
      } catch (CommunicationException cex) {
        // Abort tears down the failed host at once without a graceful close.
        serviceHost.Abort();
        String msg = "Start listening Communication Exception";
        LogMsg(msg);
        SendToMessageBus(msg, (Int32)MessageIcon.Information);
        // Only communication failures put the exception text into the in-use registry value; other
        // exceptions are only logged.
        SetRegValue(RemoteDebuggerUriInUseVal, cex.Message);
        LogMsg(cex.Message);
      } catch (Exception ex) {
        serviceHost.Abort();
        LogMsg("General Exception in start listening");
        LogMsg(ex.Message);
      }
    }

    // Start Routine called by the SC Manager when the service is started from the MMC snap in.
    // Also used for normal host initialization
    protected override void OnStart(string[] args) {
      // Logging is set up first so the messages that follow are captured.
      LogInit();
      LogMsg("Start..");
      // When disabled, the service stays running and idle until CommandEnable arrives.
      if (RemoteDebuggerHostEnable) {
        StartListener();
      }
    }

    // Stop the Listener
    protected void StopListener() {
      // Clears the in-use registry value and sends the bus notice before closing the host.
      if (serviceHost != null) {
        LogMsg("Stop listening");
        SendToMessageBus("Stop listening", (Int32)MessageIcon.Information);
        RemoteDebuggerHostUriInUse = "";
        SetRegValue(RemoteDebuggerUriInUseVal, RemoteDebuggerHostUriInUse);
        serviceHost.Close();
        serviceHost = null;
      }
    }

    // Stop Routine called by the SC Manager when the service is stopped from the MMC snap in.
    protected override void OnStop() {
      // Closes the listener before writing the final log line.
      StopListener();
      LogMsg("Stop..");
    }

    // The SCM uses this routine to disable or enabled the service it.
    protected override void OnCustomCommand(int command) {
      base.OnCustomCommand(command);
      switch (command) {
        case (int)ServiceCustomCommands.CommandEnable: // Enable listener
          StartListener();
          break;
        case (int)ServiceCustomCommands.CommandDisable: // Disable Listener
          StopListener();
          break;
        // Writes the full base URI including the GUID path, unlike the address:port written by
        // StartListener. baseAddress survives a stop, so this can name a host that is no longer
        // open.
        case (int)ServiceCustomCommands.CommandUpdateUri: // Update URI returned when publshing
          if (baseAddress != null) {
            SetRegValue(RemoteDebuggerUriInUseVal, baseAddress.ToString());
          }
          break;
        case (int)ServiceCustomCommands.CommandEnableLog: // Enable Traceing
          LogInit();
          break;
        case (int)ServiceCustomCommands.CommandDisableLog: // Disable Traceing
          // Only stops LogMsg writing; the trace listener and its file stay attached.
          LogEnable = false;
          break;
      }
    }
  }
}
