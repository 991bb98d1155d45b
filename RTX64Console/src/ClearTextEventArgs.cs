/*
 * Carries the window that requests a text clear, settable after construction, as event data.
 */
using System;
using System.Windows;

namespace RTX64Console
{
    public class ClearTextEventArgs : EventArgs
    {
        public ClearTextEventArgs(Window parent)
        {
            Parent = parent;
        }

        public Window Parent
        {
            get;
            set;
        }
    }
}
