/*
 * Callback objects exposed to COM so native WebView2 code can call back into managed code. Each
 * class forwards its arguments to a delegate assigned in its Callback field and then returns 0
 * (S_OK). The handlers for new-window, navigation and resource events drop the sender and pass on
 * only the event-args pointer.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class EnvironmentReady : IEnvironmentReady
{
    /// <summary>
    /// Must be assigned before native code invokes the handler; otherwise Invoke throws
    /// NullReferenceException.
    /// </summary>
    public Action<int, IntPtr> Callback;

    /// <summary>
    /// Returns 0 when the callback returns normally; an exception from Callback is not caught here.
    /// </summary>
    public Int32 Invoke(Int32 error, IntPtr value)
    {
        Callback(error, value);
        return 0;
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class ControllerReady : IControllerReady
{
    public Action<int, IntPtr> Callback;

    public int Invoke(int error, IntPtr value)
    {
        Callback(error, value);
        return 0;
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class NewWindow : INewWindow
{
    public Action<IntPtr> Callback;

    public Int32 Invoke(IntPtr sender, IntPtr args)
    {
        Callback(args);
        return 0;
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class NavigationDone : INavigationDone
{
    public Action<IntPtr> Callback;

    public Int32 Invoke(IntPtr sender, IntPtr args)
    {
        Callback(args);
        return 0;
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class ResourceRequested : IResourceRequested
{
    public Action<IntPtr> Callback;

    public Int32 Invoke(IntPtr sender, IntPtr args)
    {
        Callback(args);
        return 0;
    }
}
