// Part of the host editor stand-in: builds the native ModelCore maps that the library reads, x64
// std::map<uint32, value> trees in the MSVC layout, in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace HostEditor;

public sealed class NativeMap : IDisposable
{
    public const int NodeSize = 72;

    private List<IntPtr> nodes;

    /// <summary>
    /// Entries may come in any order; the tree holds them by ascending key.
    /// </summary>
    public NativeMap(IEnumerable<(uint Key, ulong Payload0, ulong Payload1)> entries)
    {
        Container = Allocate(16);
        nodes = Build(entries.OrderBy(entry => entry.Key).ToList());
    }

    /// <summary>
    /// Holds the head node pointer at +0 and the node count at +8.
    /// </summary>
    public IntPtr Container { get; }

    /// <summary>
    /// The head node first, then the nodes in ascending key order.
    /// </summary>
    public IReadOnlyList<IntPtr> Nodes => nodes;

    public static ulong Float(float value) => unchecked((uint)BitConverter.SingleToInt32Bits(value));

    public static ulong Pair(float low, float high) => Float(low) | (Float(high) << 32);

    /// <summary>
    /// New nodes take the place of the old ones, which are cleared before they are freed, so an
    /// old node address no longer reads as its key. The container keeps its address.
    /// </summary>
    public void Rebuild(IEnumerable<(uint Key, ulong Payload0, ulong Payload1)> entries)
    {
        var old = nodes;
        nodes = Build(entries.OrderBy(entry => entry.Key).ToList());
        Release(old);
    }

    public void Dispose()
    {
        Release(nodes);
        nodes = new List<IntPtr>();
        Marshal.FreeHGlobal(Container);
    }

    private List<IntPtr> Build(List<(uint Key, ulong Payload0, ulong Payload1)> entries)
    {
        var head = Allocate(NodeSize);
        var built = new List<IntPtr> { head };
        built.AddRange(entries.Select(_ => Allocate(NodeSize)));
        var root = Link(built, entries, 1, entries.Count, head, head);
        WriteNode(head, left: entries.Count > 0 ? built[1] : head, parent: root, right: entries.Count > 0 ? built[^1] : head, isNil: 1, key: 0, payload0: 0, payload1: 0);
        Marshal.WriteInt64(Container, 0, head.ToInt64());
        Marshal.WriteInt64(Container, 8, entries.Count);
        return built;
    }

    /// <summary>
    /// Links built[first..last] (entries[first-1..last-1]) as a balanced subtree and returns its
    /// root, or the head for an empty range.
    /// </summary>
    private static IntPtr Link(List<IntPtr> built, List<(uint Key, ulong Payload0, ulong Payload1)> entries, int first, int last, IntPtr parent, IntPtr head)
    {
        if (first > last)
        {
            return head;
        }

        var middle = (first + last) / 2;
        var node = built[middle];
        var left = Link(built, entries, first, middle - 1, node, head);
        var right = Link(built, entries, middle + 1, last, node, head);
        var entry = entries[middle - 1];
        WriteNode(node, left, parent, right, isNil: 0, entry.Key, entry.Payload0, entry.Payload1);
        return node;
    }

    private static void WriteNode(IntPtr node, IntPtr left, IntPtr parent, IntPtr right, byte isNil, uint key, ulong payload0, ulong payload1)
    {
        Marshal.WriteInt64(node, 0, left.ToInt64());
        Marshal.WriteInt64(node, 8, parent.ToInt64());
        Marshal.WriteInt64(node, 16, right.ToInt64());
        Marshal.WriteByte(node, 24, 1);
        Marshal.WriteByte(node, 25, isNil);
        Marshal.WriteInt32(node, 32, unchecked((int)key));
        Marshal.WriteInt64(node, 40, 0);
        Marshal.WriteInt64(node, 48, unchecked((long)payload0));
        Marshal.WriteInt64(node, 56, unchecked((long)payload1));
        Marshal.WriteInt64(node, 64, 0);
    }

    private static IntPtr Allocate(int size)
    {
        var memory = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, memory, size);
        return memory;
    }

    private static void Release(List<IntPtr> released)
    {
        foreach (var node in released)
        {
            Marshal.Copy(new byte[NodeSize], 0, node, NodeSize);
            Marshal.FreeHGlobal(node);
        }
    }
}
