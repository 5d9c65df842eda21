// Stand-in for the resource-format library's GameFileLoader: finds and reads resources from one ValvePak package.
using System;
using System.IO;
using ValvePak;

namespace ValveResourceFormat.IO
{
    public sealed class GameFileLoader : IDisposable
    {
        private Package package;

        public string PackagePath { get; }

        public GameFileLoader(Package package, string packagePath)
        {
            this.package = package;
            PackagePath = packagePath;
        }

        /// <summary>Reads the resource at this exact path, or null when the package has no such file.</summary>
        public Resource LoadFile(string path)
        {
            var entry = package?.FindEntry(path);
            if (entry == null) return null;
            package.ReadEntry(entry, out var data);
            var resource = new Resource { FileName = path };
            resource.Read(new MemoryStream(data));
            return resource;
        }

        /// <summary>Reads the compiled form of a resource path ("models/x.vmdl" reads "models/x.vmdl_c").</summary>
        public Resource LoadFileCompiled(string path) =>
            LoadFile(path.EndsWith("_c", StringComparison.OrdinalIgnoreCase) ? path : path + "_c");

        public void Dispose()
        {
            package?.Dispose();
            package = null;
        }
    }
}
