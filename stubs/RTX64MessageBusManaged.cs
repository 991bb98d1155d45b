// Stand-in for the real-time subsystem's message bus, which is not rebuilt here.
// RtmbSend reads a notification back out of the buffer it is handed and writes it to
// standard output, where a person running the service sees it.
using System;
using System.Runtime.InteropServices;

namespace RTX64MessageBusManaged {
  public enum RTMB_MESSAGE_TYPE {
    RTMB_MSG_NOTIFY
  }

  public enum MessageIcon {
    Information
  }

  // Strings are kept inline, so that the bus copies the whole message in its size bytes.
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public struct NotifyMessage {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public String Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public String Body;
    public Int32 IconType;
  }

  public static class MessageBusAPIs {
    public static Boolean RtmbSend(UInt32 target, RTMB_MESSAGE_TYPE type, UInt64 size, IntPtr data, Boolean wait) {
      if (type != RTMB_MESSAGE_TYPE.RTMB_MSG_NOTIFY || size < (UInt64)Marshal.SizeOf(typeof(NotifyMessage))) {
        return false;
      }
      var message = (NotifyMessage)Marshal.PtrToStructure(data, typeof(NotifyMessage));
      Console.WriteLine(message.Title + ": " + message.Body);
      return true;
    }
  }
}
