using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Text;

namespace ValvePak
{
    /// <summary>
    /// Reads a package: a directory file (NAME_dir.vpk) with its numbered archives (NAME_000.vpk, ...), or a single-file package.
    /// </summary>
    public sealed class Package : IDisposable
    {
        /// <summary>
        /// The signature at the start of a package file.
        /// </summary>
        public const uint MagicNumber = 0x55AA1234;

        /// <summary>
        /// The archive index of an entry whose data follows the directory tree in the directory file.
        /// </summary>
        public const ushort DirArchiveIndex = 0x7FFF;

        /// <summary>
        /// The separator between directories in entry paths.
        /// </summary>
        public const char DirectorySeparatorChar = '/';

        private const ushort EntryTerminator = 0xFFFF;

        private Archive? DirArchive;
        private readonly Dictionary<ushort, Archive> Archives = new();
        private string? ArchiveBasePath;

        /// <summary>
        /// Gets the package version, 1 or 2.
        /// </summary>
        public uint Version { get; private set; }

        /// <summary>
        /// Gets the size of the directory tree.
        /// </summary>
        public uint TreeSize { get; private set; }

        /// <summary>
        /// Gets the entries grouped by file extension.
        /// </summary>
        public Dictionary<string, List<PackageEntry>>? Entries { get; private set; }

        /// <summary>
        /// Opens and reads the directory tree of the package at <paramref name="fileName"/>.
        /// </summary>
        /// <param name="fileName">The path of the package file.</param>
        public void Read(string fileName)
        {
            var handle = File.OpenHandle(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            try
            {
                var header = new byte[28];
                int read = RandomAccess.Read(handle, header, 0);
                using var reader = new BinaryReader(new MemoryStream(header, 0, read));

                if (read < 12 || reader.ReadUInt32() != MagicNumber)
                {
                    throw new InvalidDataException("Given file is not a package.");
                }

                Version = reader.ReadUInt32();
                TreeSize = reader.ReadUInt32();

                int headerSize = Version switch
                {
                    1 => 12,
                    2 => 28,
                    _ => throw new InvalidDataException($"Bad package version. ({Version})"),
                };

                DirArchive = new FileArchive(handle, true, 0, headerSize + TreeSize);

                var tree = new byte[TreeSize];

                if (read < headerSize || DirArchive.Read(headerSize, tree) != tree.Length)
                {
                    throw new InvalidDataException("Package header or directory tree is truncated.");
                }

                ReadEntries(tree);
            }
            catch
            {
                handle.Dispose();
                DirArchive = null;
                throw;
            }

            if (fileName.EndsWith("_dir.vpk", StringComparison.OrdinalIgnoreCase))
            {
                ArchiveBasePath = fileName[..^"_dir.vpk".Length];
            }
        }

        private void ReadEntries(byte[] tree)
        {
            using var reader = new BinaryReader(new MemoryStream(tree));
            var comparer = new CaseInsensitivePackageEntryComparer(StringComparison.OrdinalIgnoreCase);
            var entries = new Dictionary<string, List<PackageEntry>>(StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                var typeName = ReadNullTermString(reader);

                if (typeName.Length == 0)
                {
                    break;
                }

                typeName = typeName == " " ? string.Empty : typeName;
                var list = new List<PackageEntry>();

                while (true)
                {
                    var directoryName = ReadNullTermString(reader);

                    if (directoryName.Length == 0)
                    {
                        break;
                    }

                    while (true)
                    {
                        var fileName = ReadNullTermString(reader);

                        if (fileName.Length == 0)
                        {
                            break;
                        }

                        var entry = new PackageEntry
                        {
                            FileName = fileName,
                            DirectoryName = directoryName == " " ? string.Empty : directoryName,
                            TypeName = typeName,
                            CRC32 = reader.ReadUInt32(),
                        };

                        var smallDataSize = reader.ReadUInt16();
                        entry.ArchiveIndex = reader.ReadUInt16();
                        entry.Offset = reader.ReadUInt32();
                        entry.Length = reader.ReadUInt32();

                        if (reader.ReadUInt16() != EntryTerminator)
                        {
                            throw new InvalidDataException($"Invalid terminator in entry {entry.GetFullPath()}.");
                        }

                        entry.SmallData = reader.ReadBytes(smallDataSize);
                        list.Add(entry);
                    }
                }

                list.Sort(comparer);
                entries[typeName] = list;
            }

            Entries = entries;
        }

        private static string ReadNullTermString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;

            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }

            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Finds the entry at the given path, or null if the package has none.
        /// </summary>
        /// <param name="filePath">The path of the file, with its extension.</param>
        public PackageEntry? FindEntry(string filePath)
        {
            if (Entries is null)
            {
                return null;
            }

            filePath = filePath.Replace('\\', DirectorySeparatorChar);

            int slash = filePath.LastIndexOf(DirectorySeparatorChar);
            var directoryName = slash < 0 ? string.Empty : filePath[..slash];
            var fileName = filePath[(slash + 1)..];
            var typeName = string.Empty;
            int dot = fileName.LastIndexOf('.');

            if (dot >= 0)
            {
                typeName = fileName[(dot + 1)..];
                fileName = fileName[..dot];
            }

            if (!Entries.TryGetValue(typeName, out var list))
            {
                return null;
            }

            var comparer = new CaseInsensitivePackageEntryComparer(StringComparison.OrdinalIgnoreCase);
            int index = list.BinarySearch(new PackageEntry { FileName = fileName, DirectoryName = directoryName }, comparer);

            return index < 0 ? null : list[index];
        }

        /// <summary>
        /// Reads the whole file of an entry, the preload bytes included.
        /// </summary>
        /// <param name="entry">The package entry.</param>
        /// <param name="output">The file data.</param>
        /// <param name="validateCrc">Whether to check the data against the entry's CRC32.</param>
        public void ReadEntry(PackageEntry entry, out byte[] output, bool validateCrc = false)
        {
            output = new byte[entry.TotalLength];
            entry.SmallData.CopyTo(output, 0);

            if (entry.Length > 0)
            {
                var archive = GetArchive(entry.ArchiveIndex);
                var data = output.AsSpan(entry.SmallData.Length);

                if (archive.Read(archive.DataOffset + entry.Offset, data) != data.Length)
                {
                    throw new InvalidDataException($"Package data of {entry.GetFullPath()} is truncated.");
                }
            }

            if (validateCrc && Crc32.HashToUInt32(output) != entry.CRC32)
            {
                throw new InvalidDataException($"CRC32 mismatch for read data of {entry.GetFullPath()}.");
            }
        }

        private Archive GetArchive(ushort archiveIndex)
        {
            if (archiveIndex == DirArchiveIndex)
            {
                return DirArchive ?? throw new InvalidOperationException("No package has been read.");
            }

            if (!Archives.TryGetValue(archiveIndex, out var archive))
            {
                if (ArchiveBasePath is null)
                {
                    throw new InvalidDataException($"Entry is in archive {archiveIndex}, but the package is not a _dir.vpk.");
                }

                var handle = File.OpenHandle($"{ArchiveBasePath}_{archiveIndex:D3}.vpk", FileMode.Open, FileAccess.Read, FileShare.Read);
                archive = new FileArchive(handle, true, 0, 0);
                Archives[archiveIndex] = archive;
            }

            return archive;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            DirArchive?.Dispose();
            DirArchive = null;

            foreach (var archive in Archives.Values)
            {
                archive.Dispose();
            }

            Archives.Clear();
        }
    }
}
