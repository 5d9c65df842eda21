// Stand-in for the resource-format library's Resource (compiled "_c" resource container): only what maptool and DeadlockExtract call.
//
// Container layout (little-endian), read for real:
//   uint32 FileSize            whole file, in bytes
//   uint16 HeaderVersion       12
//   uint16 Version             resource version (kept, not interpreted)
//   uint32 BlockOffset         from this field's own position to the block table
//   uint32 BlockCount
//   BlockCount x { char[4] Type; uint32 Offset (from this field's own position); uint32 Size }
// Block types other than DATA and PHYS are skipped. The resource type comes from the file name's extension
// (".vsvg_c" -> PanoramaVectorGraphic, ...). The plain value forms of the blocks are described in
// Serialization/KeyValuesText.cs (KeyValues text) and ResourceTypes/Panorama.cs (raw bytes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ValveResourceFormat.Blocks;
using ValveResourceFormat.ResourceTypes;

namespace ValveResourceFormat
{
    public enum ResourceType { Unknown, PanoramaVectorGraphic, Model, PhysicsCollisionMesh, World, EntityLump }

    public enum BlockType { DATA, PHYS }

    public sealed class Resource : IDisposable
    {
        public const ushort KnownHeaderVersion = 12;

        public string FileName { get; set; }
        public ushort Version { get; private set; }
        public ResourceType ResourceType { get; private set; }
        public List<Block> Blocks { get; } = new();
        public Block DataBlock => GetBlockByType(BlockType.DATA);

        public Block GetBlockByType(BlockType type) => Blocks.Find(b => b.Type == type);

        public static ResourceType TypeFromFileName(string fileName)
        {
            var ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            if (ext.EndsWith("_c", StringComparison.Ordinal)) ext = ext[..^2];
            return ext switch
            {
                ".vsvg" => ResourceType.PanoramaVectorGraphic,
                ".vmdl" => ResourceType.Model,
                ".vphys" => ResourceType.PhysicsCollisionMesh,
                ".vwrld" => ResourceType.World,
                ".vents" => ResourceType.EntityLump,
                _ => ResourceType.Unknown,
            };
        }

        public void Read(Stream input)
        {
            var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
            long start = input.Position;
            uint fileSize = reader.ReadUInt32();
            ushort headerVersion = reader.ReadUInt16();
            if (headerVersion != KnownHeaderVersion)
                throw new InvalidDataException($"Bad resource header version {headerVersion} (expected {KnownHeaderVersion}).");
            if (fileSize > input.Length - start) throw new InvalidDataException("Resource is truncated.");
            Version = reader.ReadUInt16();
            ResourceType = TypeFromFileName(FileName);

            long tablePos = input.Position;
            uint blockOffset = reader.ReadUInt32();
            uint blockCount = reader.ReadUInt32();
            input.Position = tablePos + blockOffset;
            for (uint i = 0; i < blockCount; i++)
            {
                var type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                long offsetPos = input.Position;
                uint offset = reader.ReadUInt32();
                uint size = reader.ReadUInt32();
                long next = input.Position;
                long dataPos = offsetPos + offset;
                if (dataPos < start || dataPos + size > start + fileSize) throw new InvalidDataException($"Block {type} lies outside the resource.");
                if (Enum.TryParse<BlockType>(type, out var blockType) && type.Length == 4)
                {
                    input.Position = dataPos;
                    var data = reader.ReadBytes((int)size);
                    var block = CreateBlock(blockType);
                    block.Type = blockType;
                    block.Resource = this;
                    block.Read(data);
                    Blocks.Add(block);
                }
                input.Position = next;
            }
        }

        private Block CreateBlock(BlockType type) => type switch
        {
            BlockType.PHYS => new PhysAggregateData(),
            _ => ResourceType switch
            {
                ResourceType.PanoramaVectorGraphic => new Panorama(),
                ResourceType.PhysicsCollisionMesh => new PhysAggregateData(),
                ResourceType.Model => new Model(),
                ResourceType.World => new World(),
                ResourceType.EntityLump => new EntityLump(),
                _ => new Block(),
            },
        };

        public void Dispose() => Blocks.Clear();
    }
}

namespace ValveResourceFormat.Blocks
{
    /// <summary>One block of a resource; subclasses parse their data.</summary>
    public class Block
    {
        public BlockType Type { get; internal set; }
        public Resource Resource { get; internal set; }
        public byte[] RawData { get; private set; } = Array.Empty<byte>();

        protected internal virtual void Read(byte[] data) => RawData = data;
    }
}
