using System;
using System.Runtime.InteropServices;

namespace Sys
{

    class Program
    {
        /// <summary>
        /// WaitForSingleObject returns this value when the handle was signalled before the timeout.
        /// </summary>
        public const int WAIT_OBJECT_0 = 0;

        [DllImport("msvcrt.dll")]
        public static extern int _getch();
        /// <summary>
        /// Returns nonzero when a keypress is waiting, which lets an acquisition loop poll the
        /// keyboard without blocking.
        /// </summary>
        [DllImport("msvcrt.dll")]
        public static extern int _kbhit();
        [DllImport("Kernel32.dll")]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMillisenconds);
        [DllImport("Kernel32.dll")]
        public static extern IntPtr CreateEvent(string lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// Static, so it starts zeroed with CHParam null until it is assigned.
        /// </summary>
        public static USB3200.USB3200_AI_PARAM AIParam;
        public static USB3200.USB3200_AI_STATUS AIStatus;
    }
}
