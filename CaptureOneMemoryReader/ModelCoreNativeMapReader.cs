/*
 * Reads x64 MSVC std::map trees out of another process through OpenProcess and ReadProcessMemory,
 * and checks each container before using it. TryProbeHeader checks the count range and that the
 * head node is a nil node. TryReadSnapshot builds on it with an iterative in-order walk that also
 * checks for cycles, the node count and ascending keys, and ReadSnapshot, DescribeContainerShape
 * and the report methods all go through that walk. ScanMemoryForFloatValues takes its own path: it
 * lists regions with VirtualQueryEx and compares every aligned 4-byte word with the target floats
 * by ulp distance. The handle opened in the constructor is the only shared state, and Dispose
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CaptureOneMemoryReader
{
    /// <summary>
    /// Reads the host's native ModelCore maps, x64 std::map&lt;uint32, value&gt; trees in the MSVC
    /// layout, from another process's memory. The container holds the head node pointer at +0 and
    /// the node count at +8. The head node has IsNil set, its Parent is the root, and every leaf's
    /// Left and Right point back at the head.
    /// </summary>
    public sealed class ModelCoreNativeMapReader : IDisposable
    {
        /// <summary>
        /// Header values of one container, as probed before its nodes are walked.
        /// </summary>
        public sealed class NativeModelCoreHeader
        {
            public NativeModelCoreHeader(ulong containerAddress, string layoutName, ulong headAddress, ulong rootAddress, int nodeCount)
            {
                ContainerAddress = containerAddress;
                LayoutName = layoutName;
                HeadAddress = headAddress;
                RootAddress = rootAddress;
                NodeCount = nodeCount;
            }

            public ulong ContainerAddress { get; }

            public string LayoutName { get; }

            public ulong HeadAddress { get; }

            public ulong RootAddress { get; }

            public int NodeCount { get; }
        }

        private const string LayoutName = "msvc-std-map-x64";
        private const string NodeLayoutNotes = "left@0x0 parent@0x8 right@0x10 color@0x18 isnil@0x19 key@0x20 value@0x28";
        /// <summary>
        /// 72 bytes: three 8-byte links, the colour and nil bytes at 24 and 25, the 32-bit key at
        /// 32 padded out to 40, then four 8-byte words from 40 to 72.
        /// </summary>
        private const int NodeSize = 72;
        /// <summary>
        /// A count above this is taken as garbage rather than as a map.
        /// </summary>
        private const int MaxNodeCount = 1 << 16;
        /// <summary>
        /// The memory scan reads at most 1 MiB a call into one reused buffer.
        /// </summary>
        private const int ScanChunkSize = 1 << 20;
        /// <summary>
        /// Lowest address treated as user memory; together with MaxUserAddress it bounds the region
        /// scan and decides which node words the report may follow as pointers.
        /// </summary>
        private const ulong MinUserAddress = 0x10000UL;
        /// <summary>
        /// Top of the 47-bit user address space on x64 Windows.
        /// </summary>
        private const ulong MaxUserAddress = 0x7FFFFFFFFFFFUL;

        private IntPtr processHandle;

        public ModelCoreNativeMapReader(int pid)
        {
            // Only read and query rights are requested; VirtualQueryEx needs the query right.
            processHandle = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, pid);
            if (processHandle == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "OpenProcess failed for pid {0}, error={1}", pid, Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// The node layout used by the last successful snapshot, empty before the first one.
        /// </summary>
        public string LastNodeLayoutNotes { get; private set; } = string.Empty;

        /// <summary>
        /// Reads the 16-byte container and rejects a count above 65536 before any node is touched.
        /// Then it requires the node at the head pointer to have IsNil equal to 1, and takes the
        /// root from the head's Parent. A head pointer of 0 fails as "head node unreadable: null
        /// address".
        /// </summary>
        public bool TryProbeHeader(ulong address, out NativeModelCoreHeader header, out string error)
        {
            header = null;
            if (!TryReadBytes(address, 16, out var container, out error))
            {
                error = "container unreadable: " + error;
                return false;
            }

            var headAddress = BitConverter.ToUInt64(container, 0);
            var count = BitConverter.ToUInt64(container, 8);
            // The count is read unsigned, so a garbage value with the top bit set is huge and is
            // rejected too; after this check the cast to int below cannot overflow.
            if (count > MaxNodeCount)
            {
                error = string.Format(CultureInfo.InvariantCulture, "node count {0} is out of range", count);
                return false;
            }

            if (!TryReadNodeAt(headAddress, out var head, out error))
            {
                error = "head node unreadable: " + error;
                return false;
            }

            // Exactly 1 is required; any other nonzero byte is rejected as well.
            if (head.IsNil != 1)
            {
                error = string.Format(CultureInfo.InvariantCulture, "head node 0x{0:X} is not a nil node", headAddress);
                return false;
            }

            header = new NativeModelCoreHeader(address, LayoutName, headAddress, head.Parent, (int)count);
            return true;
        }

        public NativeModelCoreSnapshot ReadSnapshot(ulong address)
        {
            if (!TryReadSnapshot(address, out var snapshot, out var error))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "native map at 0x{0:X} is not readable: {1}", address, error));
            }

            return snapshot;
        }

        /// <summary>
        /// Walks the tree in order. The walk must give exactly the header's count of distinct
        /// nodes in ascending key order, or the container is not taken as a map.
        /// </summary>
        public bool TryReadSnapshot(ulong address, out NativeModelCoreSnapshot snapshot, out string error)
        {
            snapshot = NativeModelCoreSnapshot.Empty;
            if (!TryProbeHeader(address, out var header, out error))
            {
                return false;
            }

            var nodes = new List<NativeModelCoreNode>(header.NodeCount);
            // A repeated address in corrupt or changing memory stops the walk instead of looping
            // forever.
            var visited = new HashSet<ulong>();
            // The head stands in for null: the walk descends left, pushing nodes until it reaches
            // the head, pops the smallest pending node, records it, then continues from that
            // node's right child.
            var pending = new Stack<NativeModelCoreNode>();
            var current = header.RootAddress;
            // For an empty map the root is the head itself, so the loop never runs and a count of
            // 0 succeeds; a count of 0 with any other root fails on the first node.
            while (pending.Count > 0 || current != header.HeadAddress)
            {
                while (current != header.HeadAddress)
                {
                    // This is checked before each read, so no more than NodeCount nodes are ever
                    // read; with a count of 3, a fourth distinct address fails here.
                    if (visited.Count >= header.NodeCount || !visited.Add(current))
                    {
                        error = string.Format(CultureInfo.InvariantCulture, "walk disagrees with node count {0} at node 0x{1:X}", header.NodeCount, current);
                        return false;
                    }

                    if (!TryReadNodeAt(current, out var node, out error))
                    {
                        return false;
                    }

                    if (node.IsNil != 0)
                    {
                        error = string.Format(CultureInfo.InvariantCulture, "node 0x{0:X} is a nil node inside the tree", current);
                        return false;
                    }

                    pending.Push(node);
                    current = node.Left;
                }

                var next = pending.Pop();
                // Keys must rise strictly, so a duplicate fails as well as a smaller key; the keys
                // 100 then 100 stop the walk.
                if (nodes.Count > 0 && next.Key <= nodes[nodes.Count - 1].Key)
                {
                    error = string.Format(CultureInfo.InvariantCulture, "key {0} at node 0x{1:X} breaks ascending order", next.Key, next.Address);
                    return false;
                }

                nodes.Add(next);
                current = next.Right;
            }

            // Catches a tree that reaches fewer nodes than its count, for example 3 nodes reached
            // when the count is 5.
            if (nodes.Count != header.NodeCount)
            {
                error = string.Format(CultureInfo.InvariantCulture, "walk found {0} nodes, node count is {1}", nodes.Count, header.NodeCount);
                return false;
            }

            // Set only after a complete, consistent walk.
            LastNodeLayoutNotes = NodeLayoutNotes;
            snapshot = new NativeModelCoreSnapshot(address, header, nodes, NodeLayoutNotes);
            error = string.Empty;
            return true;
        }

        public bool TryReadNodeAt(ulong address, out NativeModelCoreNode node, out string error)
        {
            node = null;
            if (!TryReadBytes(address, NodeSize, out var bytes, out error))
            {
                return false;
            }

            // Fields in memory order: left, parent, right, colour, nil flag, key, then the four
            // 8-byte words at 40, 48, 56 and 64.
            node = new NativeModelCoreNode(
                address,
                BitConverter.ToUInt64(bytes, 0),
                BitConverter.ToUInt64(bytes, 8),
                BitConverter.ToUInt64(bytes, 16),
                bytes[24],
                bytes[25],
                BitConverter.ToUInt32(bytes, 32),
                BitConverter.ToUInt64(bytes, 40),
                BitConverter.ToUInt64(bytes, 48),
                BitConverter.ToUInt64(bytes, 56),
                BitConverter.ToUInt64(bytes, 64));
            return true;
        }

        /// <summary>
        /// Lists, per value, each 4-byte aligned address in committed readable memory whose bits
        /// lie within 2 ulp of that value, at most maxHits addresses a value.
        /// </summary>
        public IReadOnlyList<string> ScanMemoryForFloatValues(IReadOnlyList<float> values, int maxHits)
        {
            // Each target becomes its position on the ordered line, so a match is any word within
            // two steps of that position.
            var targets = values.Select(ToOrderedBits).ToArray();
            var hits = values.Select(_ => new List<ulong>()).ToArray();
            // Counts every match, including those past maxHits, so the report can say how many
            // were left out.
            var hitCounts = new int[values.Count];
            var buffer = new byte[ScanChunkSize];
            int regions = 0;
            ulong bytesScanned = 0;

            var address = MinUserAddress;
            // Walks regions upward from the bottom of user space; VirtualQueryEx returning 0 ends
            // the scan.
            while (address < MaxUserAddress
                && VirtualQueryEx(processHandle, (IntPtr)(long)address, out var info, (IntPtr)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) != IntPtr.Zero)
            {
                var regionStart = (ulong)(long)info.BaseAddress;
                var regionEnd = regionStart + (ulong)(long)info.RegionSize;
                // Stops if a region does not move the address forward, which would otherwise
                // repeat the same query forever.
                if (regionEnd <= address)
                {
                    break;
                }

                // Only committed pages with a readable protection are read; IsReadable rules out
                // guard and no-access pages.
                if (info.State == MEM_COMMIT && IsReadable(info.Protect))
                {
                    regions++;
                    for (var chunk = regionStart; chunk < regionEnd; chunk += ScanChunkSize)
                    {
                        // The last chunk of a region may be shorter: a 0x250000-byte region reads
                        // as 0x100000, 0x100000, then 0x50000 bytes.
                        var length = (int)Math.Min(ScanChunkSize, regionEnd - chunk);
                        // A chunk that cannot be read in full is skipped whole and is not added to
                        // bytesScanned.
                        if (!ReadProcessMemory(processHandle, (IntPtr)(long)chunk, buffer, (IntPtr)length, out var read) || (long)read != length)
                        {
                            continue;
                        }

                        bytesScanned += (ulong)length;
                        // Region bases are page aligned, so stepping by 4 from each chunk start
                        // visits 4-byte aligned addresses; a trailing 1 to 3 bytes are not
                        // compared.
                        for (var offset = 0; offset + 4 <= length; offset += 4)
                        {
                            var bits = ToOrderedBits(BitConverter.ToSingle(buffer, offset));
                            for (var i = 0; i < targets.Length; i++)
                            {
                                if (Math.Abs(bits - targets[i]) <= 2)
                                {
                                    // The increment comes after the comparison, so the first
                                    // maxHits matches are stored; with maxHits 2, a third match
                                    // only raises the count to 3.
                                    if (hitCounts[i]++ < maxHits)
                                    {
                                        hits[i].Add(chunk + (ulong)offset);
                                    }
                                }
                            }
                        }
                    }
                }

                address = regionEnd;
            }

            var lines = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture, "scanned {0} regions, {1} bytes", regions, bytesScanned)
            };
            for (var i = 0; i < values.Count; i++)
            {
                // The "first N listed" suffix appears only when more matches were found than were
                // stored.
                lines.Add(string.Format(CultureInfo.InvariantCulture, "value {0:R}: {1} hit(s){2}", values[i], hitCounts[i], hitCounts[i] > maxHits ? ", first " + maxHits.ToString(CultureInfo.InvariantCulture) + " listed" : string.Empty));
                foreach (var hit in hits[i])
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "  0x{0:X}", hit));
                }
            }

            return lines;
        }

        public string DescribeContainerShape(ulong address)
        {
            if (!TryReadSnapshot(address, out var snapshot, out var error))
            {
                return "not a map: " + error;
            }

            return string.Format(CultureInfo.InvariantCulture, "map head=0x{0:X} root=0x{1:X} count={2}", snapshot.HeadAddress, snapshot.RootAddress, snapshot.NodeCount);
        }

        /// <summary>
        /// The header, a hex dump of the container, and up to maxNodes nodes with their property
        /// names and payloads. Nested maps found in a node's payloads are followed to maxDepth.
        /// </summary>
        public string DumpMemoryReport(ulong address, IReadOnlyDictionary<uint, string> propertyNames, IReadOnlyList<float> watchValues, int hexBytes, int maxNodes, int maxDepth)
        {
            var report = new StringBuilder();
            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "--- native container 0x{0:X} ---", address));
            report.AppendLine("hex dump (" + hexBytes.ToString(CultureInfo.InvariantCulture) + " bytes):");
            // One line per 16 bytes, with a shorter last line: hexBytes 40 gives lines at +0x000,
            // +0x010 and +0x020 holding 16, 16 and 8 bytes. An unreadable line is reported in its
            // place and the dump goes on.
            for (var offset = 0; offset < hexBytes; offset += 16)
            {
                var line = TryReadBytes(address + (ulong)offset, Math.Min(16, hexBytes - offset), out var bytes, out var error)
                    ? BitConverter.ToString(bytes).Replace('-', ' ')
                    : "<unreadable: " + error + ">";
                report.AppendLine(string.Format(CultureInfo.InvariantCulture, "  +0x{0:X3}: {1}", offset, line));
            }

            // A single visited set serves the whole recursion, so each container is reported at
            // most once and cycles between maps end.
            AppendMapReport(report, address, propertyNames, watchValues, maxNodes, maxDepth, 0, new HashSet<ulong>());
            return report.ToString();
        }

        /// <summary>
        /// Prints one map and its first maxNodes nodes, indented two spaces per level. Below
        /// maxDepth it also recurses into each node word that probes as a map header.
        /// </summary>
        private void AppendMapReport(StringBuilder report, ulong address, IReadOnlyDictionary<uint, string> propertyNames, IReadOnlyList<float> watchValues, int maxNodes, int maxDepth, int depth, HashSet<ulong> visited)
        {
            var indent = new string(' ', depth * 2);
            // The address is marked before it is probed, so an address that is not a map is not
            // tried again either.
            if (!visited.Add(address))
            {
                return;
            }

            if (!TryReadSnapshot(address, out var snapshot, out var error))
            {
                report.AppendLine(indent + "not a map: " + error);
                return;
            }

            report.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}map 0x{1:X}: layout={2} head=0x{3:X} root=0x{4:X} count={5}", indent, address, snapshot.LayoutName, snapshot.HeadAddress, snapshot.RootAddress, snapshot.NodeCount));
            foreach (var node in snapshot.Nodes.Take(maxNodes))
            {
                // Three float readings: the low and high halves of the first payload and the low
                // half of the second; a payload of 0x3F80000040000000 reads as 2 and 1.
                var floats = new[] { DecodeFloat(node.Payload0), DecodeFloat(node.Payload0 >> 32), DecodeFloat(node.Payload1) };
                // Watch values use the same 2-ulp rule as the memory scan.
                var watched = watchValues.Where(value => floats.Any(f => Math.Abs(ToOrderedBits(f) - ToOrderedBits(value)) <= 2)).ToList();
                report.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}  key={1} name={2} node=0x{3:X} payload0=0x{4:X16} (float {5:R}, {6:R}; int {7}) payload1=0x{8:X16} (float {9:R}) payload2=0x{10:X16} objectManager=0x{11:X}{12}",
                    indent,
                    node.Key,
                    propertyNames.TryGetValue(node.Key, out var name) ? name : "?",
                    node.Address,
                    node.Payload0,
                    floats[0],
                    floats[1],
                    unchecked((int)node.Payload0),
                    node.Payload1,
                    floats[2],
                    node.Payload2,
                    node.ObjectManager,
                    watched.Count > 0 ? " <== watch " + string.Join(", ", watched.Select(v => v.ToString("R", CultureInfo.InvariantCulture))) : string.Empty));

                // At maxDepth the node is still printed but its words are not followed; a maxDepth
                // of 0 prints only the top map.
                if (depth >= maxDepth)
                {
                    continue;
                }

                foreach (var candidate in new[] { node.Payload0, node.Payload1, node.Payload2, node.ObjectManager })
                {
                    // A quick header probe comes first, so only user-space words that look like a
                    // map container are recursed into; the full walk happens in the recursive
                    // call.
                    if (candidate >= MinUserAddress && candidate <= MaxUserAddress && !visited.Contains(candidate) && TryProbeHeader(candidate, out _, out _))
                    {
                        AppendMapReport(report, candidate, propertyNames, watchValues, maxNodes, maxDepth, depth + 1, visited);
                    }
                }
            }

            // Reports how many nodes maxNodes left out of the listing.
            if (snapshot.NodeCount > maxNodes)
            {
                report.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}  ... {1} more nodes", indent, snapshot.NodeCount - maxNodes));
            }
        }

        /// <summary>
        /// Fails on a zero address without calling ReadProcessMemory, and on a short read; bytes is
        /// allocated either way, so a failed call still returns a zeroed array.
        /// </summary>
        private bool TryReadBytes(ulong address, int length, out byte[] bytes, out string error)
        {
            bytes = new byte[length];
            if (address == 0)
            {
                error = "null address";
                return false;
            }

            if (!ReadProcessMemory(processHandle, (IntPtr)(long)address, bytes, (IntPtr)length, out var read) || (long)read != length)
            {
                error = string.Format(CultureInfo.InvariantCulture, "ReadProcessMemory failed at 0x{0:X}, error={1}", address, Marshal.GetLastWin32Error());
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static float DecodeFloat(ulong payload)
        {
            // Only the low 32 bits are taken as IEEE single-precision bits.
            return BitConverter.Int32BitsToSingle(unchecked((int)(payload & 0xFFFFFFFFUL)));
        }

        /// <summary>
        /// Maps float bits onto a line where neighbouring floats differ by one, so a distance in
        /// ulp is a plain difference.
        /// </summary>
        private static long ToOrderedBits(float value)
        {
            int bits = BitConverter.SingleToInt32Bits(value);
            // Negative floats are mirrored below zero so that order follows value: +0 and -0 both
            // map to 0, bits 0x00000001 map to 1, and bits 0x80000001 (the smallest negative
            // subnormal) map to -1.
            return bits < 0 ? int.MinValue - (long)bits : bits;
        }

        private static bool IsReadable(uint protect)
        {
            // A guard or no-access flag rules the page out whatever other bits are set.
            if ((protect & (PAGE_GUARD | PAGE_NOACCESS)) != 0)
            {
                return false;
            }

            return (protect & (PAGE_READONLY | PAGE_READWRITE | PAGE_WRITECOPY | PAGE_EXECUTE_READ | PAGE_EXECUTE_READWRITE | PAGE_EXECUTE_WRITECOPY)) != 0;
        }

        public void Dispose()
        {
            if (processHandle != IntPtr.Zero)
            {
                // Clearing the handle afterwards makes a second Dispose do nothing.
                CloseHandle(processHandle);
                processHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// In the 64-bit layout, padding after AllocationProtect and PartitionId puts RegionSize at
        /// offset 24, as the native structure has it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public ushort PartitionId;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, IntPtr nSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, IntPtr dwLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private const uint PROCESS_VM_READ = 0x0010;
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint MEM_COMMIT = 0x1000;
        private const uint PAGE_NOACCESS = 0x01;
        private const uint PAGE_READONLY = 0x02;
        private const uint PAGE_READWRITE = 0x04;
        private const uint PAGE_WRITECOPY = 0x08;
        private const uint PAGE_EXECUTE_READ = 0x20;
        private const uint PAGE_EXECUTE_READWRITE = 0x40;
        private const uint PAGE_EXECUTE_WRITECOPY = 0x80;
        private const uint PAGE_GUARD = 0x100;
    }
}
