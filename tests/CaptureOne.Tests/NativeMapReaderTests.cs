/*
 * Checks ModelCoreNativeMapReader against maps that NativeMap builds in the test's own unmanaged
 * memory, read through the test process's own id. One test reads a valid map, another corrupts
 * fields with raw writes at fixed offsets and expects a reasoned refusal, and the last plants a
 * float for the scan to find. Address turns each pointer into the unsigned address the reader
 * takes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using CaptureOneMemoryReader;
using HostEditor;
using Xunit;

namespace CaptureOne.Tests;

/// <summary>
/// The reader reads maps that the test builds in its own memory, through the kernel32 stand-in.
/// </summary>
public sealed class NativeMapReaderTests
{
    [Fact]
    public void ReadsNodesByKeyInAscendingOrder()
    {
        // Each entry is a key, a first payload and a second payload, given out of key order. Float
        // and Pair pack one or two floats into a 64-bit payload.
        using var map = new NativeMap(new[]
        {
            (300u, NativeMap.Float(1.5f), 0UL),
            (105u, NativeMap.Pair(0.5f, 2f), NativeMap.Float(4f)),
            (200u, 7UL, 0UL),
            (150u, 1UL, 0UL),
            (400u, NativeMap.Float(-3f), 0UL)
        });
        using var reader = new ModelCoreNativeMapReader(Environment.ProcessId);

        var snapshot = reader.ReadSnapshot(Address(map.Container));

        // Nodes must come back sorted by key whatever the build order, with both payloads intact.
        Assert.Equal(new uint[] { 105, 150, 200, 300, 400 }, snapshot.Nodes.Select(node => node.Key));
        Assert.Equal(5, snapshot.NodeCount);
        Assert.True(snapshot.TryGetNode(105, out var rgb));
        Assert.Equal(NativeMap.Pair(0.5f, 2f), rgb.Payload0);
        Assert.Equal(NativeMap.Float(4f), rgb.Payload1);
        Assert.True(snapshot.TryGetNode(200, out var integer));
        Assert.Equal(7UL, integer.Payload0);
        Assert.False(snapshot.TryGetNode(201, out _));
        // The layout notes must report the key at offset 0x20, the same 32 that the key rewrite in
        // the next test uses.
        Assert.Contains("key@0x20", reader.LastNodeLayoutNotes);

        using var empty = new NativeMap(Array.Empty<(uint, ulong, ulong)>());
        // A map with no entries still reads successfully and gives an empty node list.
        Assert.True(reader.TryReadSnapshot(Address(empty.Container), out var emptySnapshot, out _));
        Assert.Empty(emptySnapshot.Nodes);
    }

    [Fact]
    public void RefusesWhatIsNotAMapWithAReason()
    {
        using var map = new NativeMap(new[] { (101u, 1UL, 0UL), (102u, 2UL, 0UL), (103u, 3UL, 0UL) });
        using var reader = new ModelCoreNativeMapReader(Environment.ProcessId);
        var container = Address(map.Container);

        // The count field at offset 8 is set one above and one below the three real nodes. Both
        // values must fail with a count error, give an empty non-null snapshot, and make
        // ReadSnapshot throw.
        foreach (var wrongCount in new[] { 4L, 2L })
        {
            Marshal.WriteInt64(map.Container, 8, wrongCount);
            Assert.False(reader.TryReadSnapshot(container, out var snapshot, out var error));
            Assert.Empty(snapshot.Nodes);
            Assert.Contains("count", error);
            Assert.Throws<InvalidOperationException>(() => reader.ReadSnapshot(container));
        }

        Marshal.WriteInt64(map.Container, 8, 3);
        // With the count restored, byte 25 of the first node is cleared. The header check needs
        // that byte set, so the probe must report a head that is not a nil node.
        Marshal.WriteByte(map.Nodes[0], 25, 0);
        Assert.False(reader.TryProbeHeader(container, out _, out var headError));
        Assert.Contains("not a nil node", headError);
        Assert.StartsWith("not a map", reader.DescribeContainerShape(container));

        Marshal.WriteByte(map.Nodes[0], 25, 1);
        // With the flag restored, 500 is written into the key at offset 32 of the node at index 1.
        // This must break the ascending key order the reader checks.
        Marshal.WriteInt32(map.Nodes[1], 32, 500);
        Assert.False(reader.TryReadSnapshot(container, out _, out var orderError));
        Assert.Contains("ascending order", orderError);
    }

    [Fact]
    public void ScanFindsAPlantedFloat()
    {
        var planted = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt64(planted, 0, 0);
            // The first eight bytes are zeroed and the float written at offset 4, so the hit must
            // be reported at planted plus 4.
            Marshal.WriteInt32(planted, 4, BitConverter.SingleToInt32Bits(98765.4321f));
            using var reader = new ModelCoreNativeMapReader(Environment.ProcessId);

            var lines = reader.ScanMemoryForFloatValues(new[] { 98765.4321f }, 10000);

            // Each hit is a line made of two spaces and the uppercase hex address.
            var address = string.Format(CultureInfo.InvariantCulture, "  0x{0:X}", planted.ToInt64() + 4);
            Assert.Contains(address, lines);
        }
        finally
        {
            Marshal.FreeHGlobal(planted);
        }
    }

    /// <summary>
    /// unchecked keeps the pointer's bits unchanged in the conversion to ulong.
    /// </summary>
    private static ulong Address(IntPtr pointer) => unchecked((ulong)pointer.ToInt64());
}
