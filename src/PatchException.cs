using System;

namespace VELTEVAN.Patch
{
    /// <summary>
    /// Thrown by StartPatching when it aborts; the errors that caused it have already been raised
    /// through PatchInstallHelper.PatchError.
    /// </summary>
    public class PatchException : Exception
    {
        public PatchException() : base("The patch was aborted.")
        {
        }
    }
}
