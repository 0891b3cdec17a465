/*
 * Counts OnNotify calls atomically so another thread can read the total while calls arrive.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class DRABETROVolumeChangeCounter : ISDSVolumeChangeCallback
{
    int changes;

    public int ChangeCount
    {
        // Exchanging 0 for 0 never alters the count; it just reads it atomically.
        get { return Interlocked.CompareExchange(ref changes, 0, 0); }
    }

    public int OnNotify(IntPtr notification)
    {
        Interlocked.Increment(ref changes);
        // Under PreserveSig this is the HRESULT returned to the caller; 0 means success.
        return 0;
    }
}

[ComVisible(true)]
[Guid("657804FA-D6AD-4496-8A60-352752AF4F89")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISDSVolumeChangeCallback
{
    [PreserveSig]
    int OnNotify(IntPtr notification);
}
