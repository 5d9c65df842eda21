using System;
using System.Collections.Generic;

namespace ValvePak
{
    /// <summary>
    /// Compares two <see cref="PackageEntry"/> objects ignoring casing.
    /// </summary>
    internal sealed class CaseInsensitivePackageEntryComparer : IComparer<PackageEntry>
    {
        /// <summary>
        /// Gets the string comparison type.
        /// </summary>
        public StringComparison Comparison { get; }

        /// <summary>
        /// Creates a new <see cref="CaseInsensitivePackageEntryComparer"/>.
        /// </summary>
        /// <param name="comparison">The desired string comparison type.</param>
        public CaseInsensitivePackageEntryComparer(StringComparison comparison)
        {
            Comparison = comparison;
        }

        public int Compare(PackageEntry? x, PackageEntry? y)
        {
            int c = x!.FileName.Length.CompareTo(y!.FileName.Length);

            if (c != 0)
            {
                return c;
            }

            c = x.DirectoryName.Length.CompareTo(y.DirectoryName.Length);

            if (c != 0)
            {
                return c;
            }

            c = string.Compare(x.FileName, y.FileName, Comparison);

            if (c != 0)
            {
                return c;
            }

            return string.Compare(x.DirectoryName, y.DirectoryName, Comparison);
        }
    }
}
