using System;
using System.Runtime.InteropServices;

/// <summary>
/// A stand-in for Windows: the control calls of the in-memory desktop in windows.c, which play the
/// person at the desktop and the game's side, for the tests and the example only.
/// </summary>
internal static class Desktop {
 /// <summary>Opens a window of the given process id and returns its handle.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopOpen")]
 internal static extern IntPtr Open(uint process);
 /// <summary>Closes the window, raising EVENT_OBJECT_DESTROY.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopClose")]
 internal static extern void Close(IntPtr window);
 /// <summary>Brings the window to the front, raising EVENT_SYSTEM_FOREGROUND.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopFocus")]
 internal static extern void Focus(IntPtr window);
 /// <summary>Starts minimising the window, raising EVENT_SYSTEM_MINIMIZESTART.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopMinimize")]
 internal static extern void Minimize(IntPtr window);
 /// <summary>Presses (down) or releases the mouse button of a virtual key.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopButton")]
 internal static extern void Button(int key, bool down);
 /// <summary>Reads the last message posted to the window; false when none reached it.</summary>
 [DllImport("user32.dll", EntryPoint="DesktopLastMessage")]
 internal static extern bool LastMessage(IntPtr window, out uint message,
  out IntPtr wp, out IntPtr lp);
}
