/*
 * Carries what the wait dialog needs: the main view model, the window title, subtitle and message,
 * and whether closing the dialog shuts the application down. Every value is set once in the
 * constructor and is read-only from outside.
 */
namespace LicenseManager.Controls.WaitDialog
{
    using System;
    using LicenseManager.VM;

    internal class WaitDialogEventArgs : EventArgs
    {
        public WaitDialogEventArgs(MainVM vm, string title, string subtitle, string message, bool exitAppOnClose)
        {
            VM = vm;
            Title = title;
            Subtitle = subtitle;
            Message = message;
            ExitAppOnClose = exitAppOnClose;
        }

        public MainVM VM { get; private set; }

        public string Title { get; private set; }

        public string Subtitle { get; private set; }

        public string Message { get; private set; }

        public bool ExitAppOnClose { get; private set; }
    }
}
