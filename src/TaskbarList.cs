/*
 * The other half of TaskbarProgress: the shell's taskbar list coclass that Attach creates, and the
 * progress states that Set sends, with the values ITaskbarList3::SetProgressState documents.
 */
using System.Runtime.InteropServices;

namespace BelriZo
{
    sealed partial class TaskbarProgress
    {
        [ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
        private class TaskbarList { }

        internal static class Tbpf
        {
            public const int NoProgress = 0, Indeterminate = 0x1, Normal = 0x2, Error = 0x4, Paused = 0x8;
        }
    }
}
