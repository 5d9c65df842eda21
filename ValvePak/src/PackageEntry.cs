using System;

namespace ValvePak
{
    /// <summary>
    /// Represents a file entry in the package directory tree.
    /// </summary>
    public sealed class PackageEntry
    {
        /// <summary>
        /// Gets the file name without the extension.
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Gets the directory name, empty for the root directory.
        /// </summary>
        public string DirectoryName { get; set; } = string.Empty;

        /// <summary>
        /// Gets the file extension, empty if the file has none.
        /// </summary>
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// Gets the CRC32 checksum of the whole file.
        /// </summary>
        public uint CRC32 { get; set; }

        /// <summary>
        /// Gets the preload bytes stored in the directory tree.
        /// </summary>
        public byte[] SmallData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Gets the archive index, <see cref="Package.DirArchiveIndex"/> if the data is in the directory file.
        /// </summary>
        public ushort ArchiveIndex { get; set; }

        /// <summary>
        /// Gets the offset of the data in its archive.
        /// </summary>
        public uint Offset { get; set; }

        /// <summary>
        /// Gets the length of the data in its archive, not counting the preload bytes.
        /// </summary>
        public uint Length { get; set; }

        /// <summary>
        /// Gets the length of the file, the preload bytes included.
        /// </summary>
        public uint TotalLength => (uint)SmallData.Length + Length;

        /// <summary>
        /// Returns the file name with its extension.
        /// </summary>
        public string GetFileName()
            => TypeName.Length == 0 ? FileName : FileName + "." + TypeName;

        /// <summary>
        /// Returns the path of the file in the package.
        /// </summary>
        public string GetFullPath()
            => DirectoryName.Length == 0 ? GetFileName() : DirectoryName + Package.DirectorySeparatorChar + GetFileName();
    }
}
