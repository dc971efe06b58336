/*
 * Declares the user32 calls for signalling a running instance: a window message id registered by
 * name, which matches across processes, and the broadcast handle for PostMessage.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    public partial class App : Application
    {
        internal class NativeMethods
        {
            [DllImport("user32")]
            public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

            [DllImport("user32")]
            public static extern int RegisterWindowMessage(string message);

            public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
            public const int HWND_BROADCAST = 0xffff;
        }
    }
}
