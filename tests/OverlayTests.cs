/*
 * Calls MyIconOverlay through IShellIconOverlayIdentifier as the shell would. It checks which
 * items get the overlay, how the icon path is written into a caller's buffer, that a locked log
 * file doesn't stop it, and that Register and Unregister add and remove its key under the HKLM
 * ShellIconOverlayIdentifiers list.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using ShellExtension;
using Xunit;

public class OverlayTests
{
    const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\_MyIconOverlay";

    [Fact]
    public void IsMemberOfOnlyDeletableItems()
    {
        IShellIconOverlayIdentifier overlay = new MyIconOverlay();
        // 0 is S_OK, meaning the overlay applies, and 1 is S_FALSE; the mask with bit 0x20 set
        // answers 0, the one without it 1.
        Assert.Equal(0, overlay.IsMemberOf(@"C:\a.txt", 0x20 | 0x4));
        Assert.Equal(1, overlay.IsMemberOf(@"C:\a.txt", 0x4));
    }

    [Fact]
    public void GetOverlayInfoWritesThePathOnlyWhereItFits()
    {
        IShellIconOverlayIdentifier overlay = new MyIconOverlay();
        byte[] expected = Encoding.Unicode.GetBytes("c:\\overlay.ico\0");
        IntPtr buffer = Marshal.AllocHGlobal(64);
        try
        {
            // Filling the buffer with 0xFF shows whether anything was written. The first call's
            // size equals the path's encoded length with its terminator; it returns 0, yet the
            // first byte is still 0xFF.
            for (int i = 0; i < 64; i++) Marshal.WriteByte(buffer, i, 0xFF);
            int index;
            uint flags;
            Assert.Equal(0, overlay.GetOverlayInfo(buffer, expected.Length, out index, out flags));
            Assert.Equal(0xFF, Marshal.ReadByte(buffer, 0));

            // With 64 bytes of room, the UTF-16 path and its terminating NUL are written, with
            // icon index 0 and flags 1.
            Assert.Equal(0, overlay.GetOverlayInfo(buffer, 64, out index, out flags));
            byte[] written = new byte[expected.Length];
            Marshal.Copy(buffer, written, 0, written.Length);
            Assert.Equal(expected, written);
            Assert.Equal(0, index);
            Assert.Equal(1u, flags);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void ALockedLogLeavesTheOverlayWorking()
    {
        IntPtr buffer = Marshal.AllocHGlobal(64);
        try
        {
            // FileShare.None keeps C:\ov.log locked for the whole block, so the overlay is made
            // and queried while nothing else can open the log.
            using (File.Open(@"C:\ov.log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                IShellIconOverlayIdentifier overlay = new MyIconOverlay();
                int index;
                uint flags;
                Assert.Equal(0, overlay.GetOverlayInfo(buffer, 64, out index, out flags));
            }
            // The buffer wasn't prefilled here, so reading up to the first NUL gives the path only
            // because the call wrote the terminator.
            Assert.Equal("c:\\overlay.ico", Marshal.PtrToStringUni(buffer));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void RegisterAndUnregisterTheOverlayKey()
    {
        MyIconOverlay.Register(typeof(MyIconOverlay));
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
        {
            // The key's default value is the overlay's class id in braces.
            Assert.Equal("{B8FA9E43-38E6-4654-8A13-FF905AD22CE5}", key.GetValue(string.Empty));
        }

        MyIconOverlay.Unregister(typeof(MyIconOverlay));
        // After Unregister the key is gone entirely, not just emptied.
        Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
    }
}
