/*
 * Wraps an Office window object as an IWin32Window by reading its Caption through late binding and
 * finding the top-level window with that caption and a fixed class name.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyvaNor;

public class OfficeWin32Window : IWin32Window
{
    [DllImport("user32", EntryPoint = "FindWindow")]
    public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

    public IntPtr Handle => _windowHandle;

    private IntPtr _windowHandle = IntPtr.Zero;

    public OfficeWin32Window(object windowObject)
    {
        var caption = windowObject.GetType().InvokeMember("Caption", System.Reflection.BindingFlags.GetProperty, null, windowObject, null).ToString();
        
        // FindWindow returns zero when no window matches, which leaves Handle at zero.
        _windowHandle = FindWindow("rctrl_renwnd32\0", caption);
    }
}
