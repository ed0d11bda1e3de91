using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace DORMETRO.Utilities.Versioning
{
    /// <summary>
    /// This class represents the Version Provider.
    /// </summary>
    public class VersionProvider : IVersionProvider
    {
        /// <summary>
        /// Return the assembly version of the assembly.
        /// </summary>
        /// <remarks>Note that this is read from the DLL.</remarks>
        /// <param name="t">A type reflecting on the assembly</param>
        /// <returns>The Assembly version</returns>
        public string GetAssemblyVersion(Type t)
        {
            // Reads the Win32 file version resource from the file on disk, not the AssemblyVersion
            // attribute. Location is empty for an assembly loaded from bytes, so this needs an
            // assembly loaded from a file.
            return FileVersionInfo.GetVersionInfo(t.Assembly.Location).FileVersion;
        }

        /// <summary>
        /// Return the product version defined in the assembly.
        /// </summary>
        /// <remarks>Note that this is read from the DLL.</remarks>
        /// <param name="t">A type reflecting on the assembly</param>
        /// <returns>The Product version</returns>
        public string GetProductVersion(Type t)
        {
            // ProductVersion holds the informational version text, which may contain non-numeric
            // parts.
            return FileVersionInfo.GetVersionInfo(t.Assembly.Location).ProductVersion;
        }
    }
}
