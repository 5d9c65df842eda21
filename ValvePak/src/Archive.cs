using System;
using System.IO;

namespace ValvePak
{
    /// <summary>
    /// Represents the underlying binary data of the package.
    /// </summary>
    internal abstract class Archive : IDisposable
    {
        /// <summary>
        /// Gets the length of the archive.
        /// </summary>
        public abstract long Length { get; }

        /// <summary>
        /// Gets the offset of the data section.
        /// </summary>
        public long DataOffset { get; }

        /// <summary>
        /// Gets the origin.
        /// </summary>
        protected long Origin { get; }

        /// <summary>
        /// Reads a sequence of bytes from the archive into the span.
        /// </summary>
        /// <param name="offset">The starting offset in the archive.</param>
        /// <param name="output">The span to read the data into.</param>
        /// <returns>The number of bytes read.</returns>
        public abstract int Read(long offset, Span<byte> output);

        /// <summary>
        /// Opens a memory mapped <see cref="Stream"/> from this archive, if available.
        /// </summary>
        /// <param name="offset">The starting offset in the archive.</param>
        /// <param name="length">The length of the stream.</param>
        /// <returns>A readonly <see cref="Stream"/> instance, or null if not available.</returns>
        public virtual Stream? OpenMappedStream(long offset, long length)
            => null;

        /// <inheritdoc />
        public abstract void Dispose();

        /// <summary>
        /// Creates a new <see cref="Archive"/>.
        /// </summary>
        /// <param name="origin">The actual origin of this archive.</param>
        /// <param name="dataOffset">The relative offset where the data section begins.</param>
        protected Archive(long origin, long dataOffset)
        {
            Origin = origin;
            DataOffset = dataOffset;
        }
    }
}
