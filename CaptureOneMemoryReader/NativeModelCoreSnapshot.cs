/*
 * Holds an immutable view of a map read from native memory: the header values, the list of nodes
 * in the order given, and a free-form probe note string. The constructor copies the header's
 * address, layout and count fields into top-level properties. It also builds a key index once, so
 * TryGetNode lookups need no scan of Nodes. NativeModelCoreNode is a plain record of one node's
 * raw addresses, flag bytes, key and three payload words.
 */
using System;
using System.Collections.Generic;

namespace CaptureOneMemoryReader
{
    public sealed class NativeModelCoreSnapshot
    {
        public NativeModelCoreSnapshot(
            ulong variantPtrNative,
            ModelCoreNativeMapReader.NativeModelCoreHeader header,
            IReadOnlyList<NativeModelCoreNode> nodes,
            string probeNotes)
        {
            VariantPtrNative = variantPtrNative;
            Header = header;

            // These copies mirror the header. NodeCount comes from the header, not from
            // nodes.Count, so the two can differ.
            ContainerAddress = header.ContainerAddress;
            LayoutName = header.LayoutName;
            HeadAddress = header.HeadAddress;
            RootAddress = header.RootAddress;
            NodeCount = header.NodeCount;

            Nodes = nodes;
            ProbeNotes = probeNotes;

            var map = new Dictionary<uint, NativeModelCoreNode>();

            // A null nodes list throws here, so callers must pass at least an empty list.
            foreach (var node in nodes)
            {
                // When several nodes share a Key, the first in list order is kept and later ones
                // are skipped. For two nodes with key 7 at addresses A then B, TryGetNode(7)
                // returns the node at A.
                if (!map.ContainsKey(node.Key))
                {
                    map[node.Key] = node;
                }
            }

            nodesByKey = map;
        }

        public ulong VariantPtrNative { get; }
        public ModelCoreNativeMapReader.NativeModelCoreHeader Header { get; }

        public ulong ContainerAddress { get; }
        public string LayoutName { get; }
        public ulong HeadAddress { get; }
        public ulong RootAddress { get; }
        public int NodeCount { get; }

        public IReadOnlyList<NativeModelCoreNode> Nodes { get; }
        public string ProbeNotes { get; }

        public bool TryGetNode(uint key, out NativeModelCoreNode node)
        {
            if (nodesByKey.TryGetValue(key, out var found))
            {
                node = found;
                return true;
            }

            // A missing key yields false with node set to null.
            node = null;
            return false;
        }

        private readonly IReadOnlyDictionary<uint, NativeModelCoreNode> nodesByKey;

        /// <summary>
        /// Shared zero-valued instance with no nodes, so every TryGetNode call on it returns false.
        /// </summary>
        public static readonly NativeModelCoreSnapshot Empty =
            new NativeModelCoreSnapshot(
                0,
                new ModelCoreNativeMapReader.NativeModelCoreHeader(
                    0,
                    string.Empty,
                    0,
                    0,
                    0),
                Array.Empty<NativeModelCoreNode>(),
                string.Empty);
    }

    /// <summary>
    /// Each value is stored exactly as given; no address is followed or checked.
    /// </summary>
    public sealed class NativeModelCoreNode
    {
        public NativeModelCoreNode(
            ulong address,
            ulong left,
            ulong parent,
            ulong right,
            byte color,
            byte isNil,
            uint key,
            ulong objectManager,
            ulong payload0,
            ulong payload1,
            ulong payload2)
        {
            Address = address;
            Left = left;
            Parent = parent;
            Right = right;
            Color = color;
            IsNil = isNil;
            Key = key;
            ObjectManager = objectManager;
            Payload0 = payload0;
            Payload1 = payload1;
            Payload2 = payload2;
        }

        public ulong Address { get; }
        public ulong Left { get; }
        public ulong Parent { get; }
        public ulong Right { get; }
        public byte Color { get; }
        public byte IsNil { get; }
        public uint Key { get; }
        public ulong ObjectManager { get; }
        public ulong Payload0 { get; }
        public ulong Payload1 { get; }
        public ulong Payload2 { get; }
    }
}
