/*
 * Reads archive bytes from a file handle at positions shifted by Origin, and can also expose them
 * as streams over a read-only memory mapping of the whole file. Read loops positional reads until
 * the span is full or the file ends. OpenMappedStream builds the mapping lazily on first use, in
 * 64-bit processes only, and returns null when no mapping exists or the range runs past it.
 * Dispose releases the view, then the mapping, then the handle if owned.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ValvePak
{
    /// <summary>
    /// Represents a package mapped to a file.
    /// </summary>
    internal sealed class FileArchive : Archive
    {
        private readonly SafeFileHandle Handle;
        private readonly bool OwnsHandle;

        private MemoryMappedFile? Mapping;
        private MemoryMappedViewAccessor? View;

        private bool IsMapped;
        private object? MappingLock;

        public FileArchive(SafeFileHandle handle, bool ownsHandle, long origin, long dataOffset) : base(origin, dataOffset)
        {
            Handle = handle;
            OwnsHandle = ownsHandle;
        }

        public override long Length => RandomAccess.GetLength(Handle) - Origin;

        public override int Read(long offset, Span<byte> output)
        {
            int total = 0;

            while (total < output.Length)
            {
                // Each call reads at Origin + offset + total, so a short read resumes where it
                // stopped; zero means end of file, so the result may be less than output.Length.
                int count = RandomAccess.Read(Handle, output[total..], Origin + offset + total);

                if (count == 0)
                {
                    break;
                }

                total += count;
            }

            return total;
        }

        public override Stream? OpenMappedStream(long offset, long length)
        {
            var view = GetView();
            long addr = Origin + offset;

            // addr is an absolute file position and the view covers the file from 0: Origin 100,
            // offset 20, length 50 needs capacity of at least 170.
            if (view is null || (addr + length) > view.Capacity)
            {
                return null;
            }

            return new UnmanagedMemoryStream(view.SafeMemoryMappedViewHandle, view.PointerOffset + addr, length);
        }

        private MemoryMappedViewAccessor? GetView()
        {
            if (!Environment.Is64BitProcess)
            {
                return null;
            }

            // IsMapped marks even a null result from CreateView as done, so an empty file is not
            // mapped again on later calls.
            return LazyInitializer.EnsureInitialized(ref View, ref IsMapped, ref MappingLock, CreateView)!;
        }

        private MemoryMappedViewAccessor? CreateView()
        {
            long length = RandomAccess.GetLength(Handle);

            if (length == 0)
            {
                return null;
            }

            // The final true keeps the handle open when the mapping is disposed, leaving its
            // closing to OwnsHandle.
            var mapping = MemoryMappedFile.CreateFromFile(Handle, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);

            try
            {
                var accessor = mapping.CreateViewAccessor(0, length, MemoryMappedFileAccess.Read);

                Mapping = mapping;
                return accessor;
            }
            catch
            {
                mapping.Dispose();
                throw;
            }
        }

        public override void Dispose()
        {
            View?.Dispose();
            Mapping?.Dispose();

            if (OwnsHandle)
            {
                Handle.Dispose();
            }
        }
    }
}
