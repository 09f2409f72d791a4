// Stand-in for the Silverlight types (System.Windows, System.Windows.Controls) that TelviDex
// calls: a message box writes its text to the console and answers OK; the Image control is empty.
// Not the real platform.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
    }

    public enum MessageBoxResult
    {
        OK = 1,
        Cancel = 2,
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
            return MessageBoxResult.OK;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Controls
{
    public class Image
    {
    }
}
