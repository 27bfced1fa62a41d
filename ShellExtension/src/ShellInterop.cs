using System;
using System.Runtime.InteropServices;

namespace ShellExtension
{
    /// <summary>
    /// Static holder for the shell32 import; the private constructor keeps it from being
    /// instantiated.
    /// </summary>
    public sealed class ShellInterop
    {
        /// <summary>
        /// Win32 call to notify the shell of an event
        /// </summary>
        /// <param name="eventID">Event</param>
        /// <param name="flags">Flags specifying the type of notification</param>
        /// <param name="item1">Path to item involved in event</param>
        /// <param name="item2">Path of item if event is renaming.  IntPtr.Zero otherwise</param>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static public extern void SHChangeNotify(int eventID, uint flags, IntPtr item1, IntPtr item2);

        // Prevent users from creating new instances of the class
        private ShellInterop(){}
    }
}
