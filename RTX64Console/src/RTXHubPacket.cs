using System;

namespace RTX64Console
{
    /// <summary>
    /// Codes are set explicitly; both ends must agree on each kind's number.
    /// </summary>
    public enum PacketType : uint
    {
        ConsoleConnect = 0,  // Inform RTX64 that a console is attached
        ProcessOutput = 1,   // Packet with formatted text
        ProcessTerminated = 2,  // Process has terminated
        SubsystemStop = 3  // RTX64 Subsystem is terminating
    }

    public enum Sender : uint
    {
        RtxServer,
        Console
    }

}
