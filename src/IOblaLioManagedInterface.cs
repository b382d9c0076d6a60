using System;
using System.Runtime.InteropServices;

namespace ObnoVio
{
    /// <summary>
    /// Defines the interface exposed to be called from the addin
    /// </summary>
    [ComVisible(true)]
    [Guid("03b6f07b-abcd-455b-bf48-cf26121dc480")]
    public interface IOblaLioManagedInterface
    {
        /// <summary>
        /// Returns an int status to COM callers, but the implementation always returns 1.
        /// </summary>
        int CreateBMPFile(string inName, string outName);
        /// <summary>
        /// The second argument is used as the output directory prefix, not as a file name.
        /// </summary>
        int CreateSATFile(string inName, string outName);
    }
}
