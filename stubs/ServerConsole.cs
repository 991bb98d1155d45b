// Stand-in for the real-time subsystem's console settings, which are not had here.
// It reads each setting from the value of the same name under HKLM\Software\RennoLix\RTX64,
// and gives the type's default where the value is missing.
using System;
using Microsoft.Win32;

namespace IntervalZero.RTX64.Config {
  public class ServerConsole : IDisposable {
    private readonly RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\RennoLix\\RTX64");

    public bool DisplayUserInterface => Read<bool>("DisplayUserInterface");
    public bool UsePerProcessConsoles => Read<bool>("UsePerProcessConsoles");
    public bool AutoClose => Read<bool>("AutoClose");
    public bool StartMinimized => Read<bool>("StartMinimized");
    public ushort TCPPort => Read<ushort>("TCPPort");
    public uint DisplayBufferSize => Read<uint>("DisplayBufferSize");
    public string LogFolder => Read<string>("LogFolder");

    private T Read<T>(string name) {
      var value = key?.GetValue(name);
      return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
    }

    public void Dispose() {
      key?.Dispose();
    }
  }
}

// ServerPacket.cs imports this namespace of the subsystem's and uses nothing from it.
namespace IntervalZero.RTX64.Core.Imports {
}
