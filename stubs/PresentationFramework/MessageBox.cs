// Stand-in for WPF's PresentationFramework assembly, which Mono does not have: only the message
// box types the plug-in calls, so that its methods that show one can run. Show prints the caption
// and text and returns the default result.
using System;

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxImage { None = 0, Error = 16, Hand = 16, Stop = 16, Question = 32, Exclamation = 48, Warning = 48, Asterisk = 64, Information = 64 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    [Flags]
    public enum MessageBoxOptions { None = 0, RightAlign = 0x80000, RtlReading = 0x100000, DefaultDesktopOnly = 0x20000, ServiceNotification = 0x200000 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            Console.WriteLine($"[message box] {caption}: {messageBoxText}");
            return defaultResult == MessageBoxResult.None ? MessageBoxResult.OK : defaultResult;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => Show(messageBoxText, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.None);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
            => Show(messageBoxText, caption, button, MessageBoxImage.None);

        public static MessageBoxResult Show(string messageBoxText, string caption) => Show(messageBoxText, caption, MessageBoxButton.OK);

        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "");
    }
}
