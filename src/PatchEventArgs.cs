using System;

namespace VELTEVAN.Patch
{
    /// <summary>
    /// A progress line from the patch, raised through PatchInstallHelper.PatchMessage.
    /// </summary>
    public class PatchMessageEventArgs : EventArgs
    {
        public string StatusText { get; set; }
    }

    /// <summary>
    /// An error recorded by the patch, raised through PatchInstallHelper.PatchError.
    /// </summary>
    public class PatchErrorEventArgs : EventArgs
    {
        public string ErrorText { get; set; }
    }

    /// <summary>
    /// Why the machine must restart after the patch, raised through PatchInstallHelper.PatchReboot.
    /// </summary>
    public class PatchRebootEventArgs : EventArgs
    {
        public string Reason { get; set; }
    }
}
