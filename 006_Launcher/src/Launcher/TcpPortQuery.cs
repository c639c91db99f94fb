/*
 * Calls GetExtendedTcpTable from iphlpapi.dll once for IPv4 and once for IPv6, using the listener
 * table class. It reads each row's owning process id and port at fixed byte offsets and gathers
 * one process's ports into a sorted set. Both families must be read successfully, otherwise the
 * result is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Launcher;

// The TCP ports a process listens on, read from the IP Helper tables for IPv4
// and IPv6.
internal static partial class TcpPortQuery
{
    const int AfInet = 2;
    const int AfInet6 = 23;
    /// <summary>
    /// This table class returns only listening sockets, with the owning process id in each row.
    /// </summary>
    const int TcpTableOwnerPidListener = 3;
    const uint ErrorInsufficientBuffer = 122;
    const int Ipv4RowSize = 24;
    const int Ipv4PortOffset = 8;
    const int Ipv4PidOffset = 20;
    const int Ipv6RowSize = 56;
    const int Ipv6PortOffset = 20;
    const int Ipv6PidOffset = 52;

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetExtendedTcpTable(nint table, ref int size,
        [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily, int tableClass, uint reserved);

    // Sorted ports, or null when a table could not be read.
    public static IReadOnlyList<int>? GetListeningPortsForProcess(int processId)
    {
        try
        {
            // A sorted set orders the ports, and a port listened on over both IPv4 and IPv6 ends
            // up as a single entry.
            SortedSet<int> ports = new();
            if (!CollectListeningPorts(AfInet, Ipv4RowSize, Ipv4PortOffset, Ipv4PidOffset, processId, ports)
                || !CollectListeningPorts(AfInet6, Ipv6RowSize, Ipv6PortOffset, Ipv6PidOffset, processId, ports))
                return null;
            return Array.AsReadOnly(ports.ToArray());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    // The table can grow between the size query and the read, so the read is
    // retried a few times.
    static bool CollectListeningPorts(int addressFamily, int rowSize, int portOffset,
        int pidOffset, int processId, SortedSet<int> ports)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            int size = 0;
            // A call with a null buffer only asks for the size needed, which is normally answered
            // with ErrorInsufficientBuffer.
            uint result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, addressFamily,
                TcpTableOwnerPidListener, 0);
            if (result != ErrorInsufficientBuffer && result != 0)
                return false;
            if (size == 0)
                return true;

            nint table = Marshal.AllocHGlobal(size);
            try
            {
                result = GetExtendedTcpTable(table, ref size, false, addressFamily,
                    TcpTableOwnerPidListener, 0);
                if (result == ErrorInsufficientBuffer)
                    continue;
                if (result != 0)
                    return false;

                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    // Rows follow a 4-byte count; with 24-byte IPv4 rows, row 2 starts at 4 + 2 *
                    // 24 = 52.
                    int row = 4 + i * rowSize;
                    // The port sits in network byte order in its low 16 bits; the short cast keeps
                    // those bits, NetworkToHostOrder swaps them, and the ushort cast keeps ports
                    // above 32767 positive.
                    if (Marshal.ReadInt32(table, row + pidOffset) == processId)
                        ports.Add((ushort)IPAddress.NetworkToHostOrder(
                            (short)Marshal.ReadInt32(table, row + portOffset)));
                }
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
        return false;
    }
}
