/*
 * Mirrors installer progress on a window's taskbar button through the shell's COM taskbar
 * interface. Attach must run first with the window handle; Set then sends a state and a value out
 * of 1000, skipping calls that repeat the last ones sent. Any COM failure drops the interface and
 * silently disables later updates.
 */
using System;
using System.Runtime.InteropServices;

namespace BelriZo
{
    sealed partial class TaskbarProgress
    {
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            /// <summary>
            /// Members must stay in COM vtable order; declaring only this leading run is enough for
            /// the calls used.
            /// </summary>
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool full);
            void SetProgressValue(IntPtr hwnd, ulong done, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
        }

        private ITaskbarList3 list;
        private IntPtr hwnd;
        private int lastState = -1, lastValue = -1;

        public void Attach(IntPtr h)
        {
            hwnd = h;
            try { list = (ITaskbarList3)new TaskbarList(); list.HrInit(); }
            catch { list = null; }
        }

        public void Set(int state, double value)
        {
            if (list == null) return;
            // For example, a fraction of 0.4567 becomes 457 of 1000.
            int permille = (int)Math.Round(value * 1000);
            try
            {
                if (state != lastState)
                {
                    list.SetProgressState(hwnd, state);
                    lastState = state;
                    // Forces the value to be sent again under the new state.
                    lastValue = -1;
                }
                if (state != Tbpf.NoProgress && state != Tbpf.Indeterminate && permille != lastValue)
                {
                    list.SetProgressValue(hwnd, (ulong)permille, 1000);
                    lastValue = permille;
                }
            }
            catch { list = null; }
        }
    }
}
