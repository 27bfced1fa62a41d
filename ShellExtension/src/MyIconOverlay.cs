using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Diagnostics;

using System.IO;


namespace ShellExtension
{
    [ComVisible(true), Guid("B8FA9E43-38E6-4654-8A13-FF905AD22CE5")]
    public class MyIconOverlay : IShellIconOverlayIdentifier
    {
    

        #region IShellIconOverlayIdentifier Members

        // Determines if the overlay is to be used for an item.  The arguments
        // represent the item's path and attributes (SFGAO_XX flags from ShlGuid.h).
        // Returns S_OK to tell the shell to use the icon as an overlay,
        // otherwise S_FALSE.

        public int IsMemberOf(string path, uint attributes)
        {
            // Exceptions must not cross the COM boundary into Explorer, so any failure becomes
            // E_FAIL.
            try
            {
                const int SFGAO_CANDELETE = 0x00000020;

                // Only add the overlay if the item has the SFGAO_CANDELETE attribute

                if ((attributes & SFGAO_CANDELETE) != 0)
                {
                    return Const.S_OK;
                }

                // S_FALSE rather than an error, so the shell simply omits the overlay for this
                // item.
                return Const.S_FALSE;

            }
            catch (Exception)
            {
                return Const.E_FAIL;
            }

        }

        // Copies the path of the overlay icon's file to iconFileBuffer
        public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
        {

            // Tells the shell that only the icon file path is valid; the index is ignored.
            const int ISIOI_ICONFILE = 0x0000001;

            // Appends on every call; a log that cannot be written, locked by another call or not
            // writable, is passed over so the buffer is still written.
            try
            {
                StreamWriter log = File.AppendText(@"C:\ov.log");
                log.WriteLine("getinfo");
                log.Flush();
                log.Close();
            }
            catch (Exception)
            {
            }

            // This method must copy the path to the icon to iconFile and set iconIndex to '0'
            Debug.WriteLine(String.Format(" GetOverlayInfo::{0}", iconFileBuffer));
            Debug.WriteLine(String.Format(" GetOverlayInfo::{0}", iconFileBufferSize));
            string iconPath = @"c:\overlay.ico";
            // UTF-16 uses two bytes per character, so a 14-character path gives 28 bytes plus a
            // 2-byte terminator.
            int numBytes = System.Text.Encoding.Unicode.GetByteCount(iconPath);
            Debug.WriteLine(String.Format(" GetOverlayInfo::{0}", numBytes));
            byte[] strBytes = System.Text.Encoding.Unicode.GetBytes(iconPath);
            // The path is written only if it and its terminator fit; otherwise the buffer is left
            // as is but S_OK is still returned.
            if (strBytes.Length + 2 < iconFileBufferSize)
            {
                for (int i = 0; i < strBytes.Length; i++)
                {
                    Marshal.WriteByte(iconFileBuffer, i, strBytes[i]);
                }

                // Two zero bytes form the UTF-16 null terminator the shell expects at the end of
                // the string.
                Marshal.WriteByte(iconFileBuffer, strBytes.Length, 0);
                Marshal.WriteByte(iconFileBuffer, strBytes.Length + 1, 0);
            }
            iconIndex = 0;
            flags = ISIOI_ICONFILE;

            return Const.S_OK;
        }

        public int GetPriority(out int priority)
        {
            // The shell treats 0 as the highest priority when several overlays match one item.
            priority = 0;

            return Const.S_OK;
        }
        #endregion

        public MyIconOverlay()
        {
            // Logs each instantiation; a failed log write is passed over, so the shell still gets
            // its handler.
            try
            {
                StreamWriter log = File.AppendText(@"C:\ov.log");
                log.WriteLine("ctor");
                log.Flush();
                log.Close();
            }
            catch (Exception)
            {
            }

            
        }

        #region COM Registration and Unregistration
        [ComRegisterFunction]
        public static void Register(Type t)
        {

            // This method is called by Regasm to register the component to be used as an overlay

            // Add a subkey to the overlay key.  The name is prefixed with an underscore.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\_" + t.Name);
            // The default value holds the class GUID in braces and upper case, which lets the
            // shell find the COM class.
            key.SetValue(String.Empty, t.GUID.ToString("B").ToUpper());
            key.Close();

            // Tell the shell that a change has occurred
            const int SHCNE_ASSOCCHANGED = 0x08000000;
            // Without this notification Explorer keeps its cached overlays until it restarts.
            ShellInterop.SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
        }


        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            // Delete the subkey being used as an overlay
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\_" + t.Name);

            // Tell the shell a change has occurred
            const int SHCNE_ASSOCCHANGED = 0x08000000;
            // Throws if the subkey is missing, so running unregistration twice fails before the
            // shell is notified.
            ShellInterop.SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
        }

        #endregion

    }

    #region IShellIconOverlayIdentifier Interface
    /// <summary>
    /// The GUID must match the shell's own interface ID, and the method order must match its
    /// vtable.
    /// </summary>
    [ComImport,
    Guid("0C6C4200-C589-11D0-999A-00C04FD655E1"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    [ComVisible(false)]
    public interface IShellIconOverlayIdentifier
    {
        // Determines whether the overlay should be used with the object at the given path.  Attributes is the object's
        // attributes flags (defined in shlguid.h as SFGAO_xxx)

        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, uint attributes);

        // Gets the ICO file to use as an overlay.
        // iconFileBuffer points to a buffer which the shell provides; the path of the icon file is copied to it.
        // iconIndex returns the index of the icon in that file. flags indicates which of the returned
        // values are valid (ISIOI_ICONFILE, ISIOI_ICONINDEX).
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags);


        // checks priority
        [MethodImplAttribute(MethodImplOptions.PreserveSig)]
        int GetPriority(out int priority);

    }
    #endregion
}
