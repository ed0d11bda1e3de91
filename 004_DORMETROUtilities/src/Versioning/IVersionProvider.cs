using System;

namespace DORMETRO.Utilities.Versioning
{
    /// <summary>
    /// This interface describes the parameters of a Version Provider.
    /// </summary>
    public interface IVersionProvider
    {
        /// <summary>
        /// This method returns the assembly version of the provided assembly.
        /// </summary>
        /// <remarks>Note that this is read from the DLL.</remarks>
        /// <param name="t">A type reflecting on the assembly</param>
        /// <returns>The Assembly version</returns>
        string GetAssemblyVersion(Type t);

        /// <summary>
        /// This method returns the product version defined in the provided assembly.
        /// </summary>
        /// <remarks>Note that this is read from the DLL.</remarks>
        /// <param name="t">A type reflecting on the assembly</param>
        /// <returns>The Product version</returns>
        string GetProductVersion(Type t);
    }
}
