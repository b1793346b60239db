using System;
using System.Runtime.InteropServices;

/// <summary>
/// This is the IID of the standard OLE IOleWindow. With InterfaceIsIUnknown the declaration order
/// sets the vtable slots, so GetWindow must stay before ContextSensitiveHelp.
/// </summary>
[Guid("00000114-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
public interface IOleWindow
{
    //
    // Summary:
    //     Retrieves a handle to one of the windows participating in in-place activation
    //     (the frame, document, parent, or in-place object window).
    //
    // Parameters:
    //   phwnd:
    //     A pointer to the location to which to return the handle.
    void GetWindow(out IntPtr phwnd);
    //
    // Summary:
    //     Determines whether context-sensitive help mode should be entered during in-place
    //     activation.
    //
    // Parameters:
    //   fEnterMode:
    //     [in] Value specifying TRUE if context-sensitive help mode should be entered, or
    //     FALSE if it should be exited.
    void ContextSensitiveHelp([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool fEnterMode);
}
