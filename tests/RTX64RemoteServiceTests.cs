/*
 * Drives the service's start, stop and custom-command handlers directly through a subclass,
 * against a registry folder the tests own, and checks what the service leaves in that registry, on
 * its host and in its log. xUnit builds a new instance per test, so the constructor resets the
 * settings key before each one and Dispose stops the service afterwards. Most checks read back
 * RemoteDebuggerUriInUse to see what the service recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.Win32;
using Xunit;
using static RTX64Remote.RTX64RemoteService.ServiceCustomCommands;

namespace RTX64Remote.Tests {
  // Calls the service as the service manager does.
  class ManagedService : RTX64RemoteService {
    /// <summary>
    /// Passes null as the start arguments.
    /// </summary>
    public void CallOnStart() { OnStart(null); }
    public void CallOnStop() { OnStop(); }
    /// <summary>
    /// Casts the enum to the int the service manager would deliver.
    /// </summary>
    public void CallOnCustomCommand(ServiceCustomCommands command) { OnCustomCommand((int)command); }
  }

  public class RTX64RemoteServiceTests : IDisposable {
    private const String KeyPath = "Software\\RennoLix\\RTX64";
    private const String Key = "HKEY_LOCAL_MACHINE\\" + KeyPath;
    private readonly ManagedService service = new ManagedService();

    // Each test starts from the installer's values, in the registry folder the test command gives.
    public RTX64RemoteServiceTests() {
      // The line after this check deletes the whole settings key, so it must not run against a
      // registry other than the tests' own.
      if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null) {
        throw new InvalidOperationException("MONO_REGISTRY_PATH must point at a registry folder of the tests' own");
      }
      // With false, an absent key is not an error.
      Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
      Registry.SetValue(Key, "RemoteDebuggerEnable", 1);
      Registry.SetValue(Key, "RemoteDebuggerUriInUse", "");
      Registry.SetValue(Key, "RemoteDebuggerPort", FreePort());
    }

    public void Dispose() {
      service.CallOnStop();
    }

    private static Int32 FreePort() {
      // Port 0 lets the system pick an unused port, which is read back and released for the
      // service to bind.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>
    /// Null when the value is absent.
    /// </summary>
    private static Object UriInUse => Registry.GetValue(Key, "RemoteDebuggerUriInUse", null);

    [Fact]
    public void PortTakenIsRecordedAndNoHostIsBuilt() {
      // Kept listening until the finally block, so the port is still taken when the service
      // starts.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      try {
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Registry.SetValue(Key, "RemoteDebuggerPort", port);
        service.CallOnStart();
        // For port 5000 the expected text is "Remote debugger port number 5000 in use".
        Assert.Equal("Remote debugger port number " + port + " in use", UriInUse);
        Assert.Null(service.serviceHost);
      } finally {
        listener.Stop();
      }
    }

    [Fact]
    public void DisabledStartBuildsNoHostAndHasNoUriToUpdate() {
      Registry.SetValue(Key, "RemoteDebuggerEnable", 0);
      service.CallOnStart();
      Assert.Null(service.serviceHost);

      service.CallOnCustomCommand(CommandUpdateUri);
      // With no host, the update leaves the empty string the constructor wrote.
      Assert.Equal("", UriInUse);
    }

    // Here the framework's WS-Discovery makes Open fail (see README).
    [Fact]
    public void HostThatFailsToOpenIsAbortedAndFreesThePort() {
      // The constructor stored an Int32, so the value reads back as an Int32.
      var port = (Int32)Registry.GetValue(Key, "RemoteDebuggerPort", null);
      service.CallOnStart();
      Assert.Equal(CommunicationState.Closed, service.serviceHost.State);
      // Start throws if the port is still bound, so getting through proves the aborted host
      // released it.
      var listener = new TcpListener(IPAddress.Any, port);
      listener.Start();
      listener.Stop();
    }

    [Fact]
    public void EnabledStartHostsTheDebuggerWithTheRegistrySettings() {
      var port = (Int32)Registry.GetValue(Key, "RemoteDebuggerPort", null);
      // The registry holds whole minutes, so 2 must become TimeSpan.FromMinutes(2).
      Registry.SetValue(Key, "RemoteDebuggerOpenTimeout", 2);
      Registry.SetValue(Key, "RemoteDebuggerCloseTimeout", 3);
      Registry.SetValue(Key, "RemoteDebuggerReceiveTimeout", 4);
      Registry.SetValue(Key, "RemoteDebuggerSendTimeout", 5);
      Registry.SetValue(Key, "RemoteDebuggerMaxBufferPoolSize", 100000);
      Registry.SetValue(Key, "RemoteDebuggerMaxReceivedMessageSize", 200000);
      service.CallOnStart();

      var baseAddress = service.serviceHost.BaseAddresses.Single().ToString();
      // Loopback address, the chosen port, then a fixed path ending in a lowercase GUID and a
      // slash.
      Assert.Matches("^http://127\\.0\\.0\\.1:" + port + "/Rtx64Srv/Rtx64Dbg/[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}/$", baseAddress);
      var binding = (BasicHttpBinding)service.serviceHost.Description.Endpoints
        .Single(e => e.Contract.ContractType == typeof(RtRemoteDebug.IRtService)).Binding;
      Assert.Equal(TimeSpan.FromMinutes(2), binding.OpenTimeout);
      Assert.Equal(TimeSpan.FromMinutes(3), binding.CloseTimeout);
      Assert.Equal(TimeSpan.FromMinutes(4), binding.ReceiveTimeout);
      Assert.Equal(TimeSpan.FromMinutes(5), binding.SendTimeout);
      Assert.Equal(100000, binding.MaxBufferPoolSize);
      Assert.Equal(200000, binding.MaxReceivedMessageSize);

      service.CallOnCustomCommand(CommandUpdateUri);
      Assert.Equal(baseAddress, UriInUse);
    }

    [Fact]
    public void StopEmptiesTheUriInUseAndDropsTheHost() {
      service.CallOnStart();
      // A non-empty value, so the check below shows that Stop cleared it rather than it being left
      // empty.
      Registry.SetValue(Key, "RemoteDebuggerUriInUse", "127.0.0.1:" + Registry.GetValue(Key, "RemoteDebuggerPort", null));
      service.CallOnStop();
      Assert.Equal("", UriInUse);
      Assert.Null(service.serviceHost);
    }

    [Fact]
    public void LoggingFollowsTheLogCommands() {
      Registry.SetValue(Key, "LogRTX64Remote", "");
      var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RTX64RemoteLog.txt");
      // Only text after this offset is searched, since the log file can outlive earlier runs.
      var before = File.Exists(log) ? ReadLog(log).Length : 0;

      service.CallOnCustomCommand(CommandEnableLog);
      var enabled = ReadLog(log);
      Assert.Contains("Logging Enable", enabled.Substring(before));

      service.CallOnCustomCommand(CommandDisableLog);
      service.CallOnStop();
      // Once logging is disabled, stopping must add nothing to the log.
      Assert.Equal(enabled, ReadLog(log));
    }

    // The service keeps the log open for writing.
    private static String ReadLog(String path) {
      // FileShare.ReadWrite lets the file open while the service still has it open for writing.
      using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
        return reader.ReadToEnd();
      }
    }
  }
}
