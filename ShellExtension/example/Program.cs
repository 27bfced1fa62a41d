/*
 * Calls the overlay directly through IShellIconOverlayIdentifier between registering and
 * unregistering it, and reads the registry key after each of those two steps to show its effect.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ShellExtension;

namespace OverlayExample
{
    /// <summary>
    /// Does regasm's and Explorer's part for the icon overlay: registers it, asks it what Explorer
    /// asks, and unregisters it, printing each answer.
    /// </summary>
    class Program
    {
        const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\_MyIconOverlay";

        static void Main()
        {
            MyIconOverlay.Register(typeof(MyIconOverlay));
            Console.WriteLine("Register: " + Registry.LocalMachine.OpenSubKey(Key).GetValue(String.Empty));

            IShellIconOverlayIdentifier overlay = new MyIconOverlay();
            // The same path is asked once with the attribute mask and once with zero, so the two
            // answers show whether attributes change the result.
            Console.WriteLine("IsMemberOf (SFGAO_CANDELETE): " + Answer(overlay.IsMemberOf(@"C:\Daten\Brief.txt", 0x20)));
            Console.WriteLine("IsMemberOf (no attributes): " + Answer(overlay.IsMemberOf(@"C:\Daten\Brief.txt", 0)));

            // The call writes the icon path into this unmanaged memory, and PtrToStringUni reads
            // it up to the first null character before it is freed.
            IntPtr buffer = Marshal.AllocHGlobal(520);
            int index;
            uint flags;
            int result = overlay.GetOverlayInfo(buffer, 520, out index, out flags);
            Console.WriteLine("GetOverlayInfo: " + Answer(result) + " " + Marshal.PtrToStringUni(buffer) + ", index " + index + ", flags " + flags);
            Marshal.FreeHGlobal(buffer);

            int priority;
            overlay.GetPriority(out priority);
            Console.WriteLine("GetPriority: " + priority);

            MyIconOverlay.Unregister(typeof(MyIconOverlay));
            // OpenSubKey returns null for a missing key.
            Console.WriteLine("Unregister: " + (Registry.LocalMachine.OpenSubKey(Key) == null ? "key removed" : "key still there"));
        }

        static string Answer(int result)
        {
            // Example: 0 gives S_OK, 1 gives S_FALSE, and -2147467259 gives 0x80004005.
            return result == 0 ? "S_OK" : result == 1 ? "S_FALSE" : "0x" + result.ToString("X8");
        }
    }
}
