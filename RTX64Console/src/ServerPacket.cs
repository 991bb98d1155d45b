/*
 * Defines the sequential, ANSI-marshaled layout of a console packet: a header (magic number,
 * version, sender, sender PID, payload size, packet type) followed by a payload struct. The
 * payload carries connect, termination and output payloads side by side. Each constructor only
 * copies its arguments into fields.
 */
using IntervalZero.RTX64.Core.Imports;
using System;
using System.Runtime.InteropServices;

namespace RTX64Console {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ServerPacket {
        /// <summary>
        /// Declaration order fixes the marshaled field offsets, so reordering fields changes the
        /// layout.
        /// </summary>
        public UInt32 MagicNumber;
        public UInt32 Version;
        public Sender Sender;
        public UInt32 SenderPID;
        public UInt32 PayloadSize;
        public PacketType PacketType;
        /// <summary>
        /// ConsolePayload places its three payload structs one after another instead of overlapping
        /// them, so its size is their sum.
        /// </summary>
        public ConsolePayload Payload;


        public ServerPacket(uint magicNumber, uint version, Sender sender, uint senderPID, uint payloadSize, PacketType type, ConsolePayload payload) {
            MagicNumber = magicNumber;
            Version = version;
            Sender = sender;
            SenderPID = senderPID;
            PayloadSize = payloadSize;
            PacketType = type;
            Payload = payload;
        }
    }


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ConsolePayload {
        /// <summary>
        /// Layout order is connect, terminated, output, while the constructor takes connect,
        /// output, terminated.
        /// </summary>
        public ConsoleConnectPayload consoleConnectPayload;
        public ProcessTerminatedPayload processTerminatedPayload;
        public ProcessOutputPayload processOutputPayload;

        // Struct Constructor
        public ConsolePayload(ConsoleConnectPayload ccp, ProcessOutputPayload pop, ProcessTerminatedPayload ptp) {
            consoleConnectPayload = ccp;
            processOutputPayload = pop;
            processTerminatedPayload = ptp;
        }
    }


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ConsoleConnectPayload {
        public UInt32 PID;

        // Struct Constructor
        public ConsoleConnectPayload(uint pid) {
            PID = pid;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ProcessOutputPayload {
        public UInt64 characterCount;
        /// <summary>
        /// Under CharSet.Ansi this string marshals by default as a pointer to an ANSI string, not
        /// inline characters.
        /// </summary>
        public string processOutput;

        // Struct Constructor
        public ProcessOutputPayload(ulong count, string output) {
            characterCount = count;
            processOutput = output;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct ProcessTerminatedPayload {
        public UInt32 PID;

        // Struct Constructor
        public ProcessTerminatedPayload(uint pid) {
            PID = pid;
        }
    }
}
