// Stand-in for WPF's System.Windows.MessageBox, which these machines lack: the message goes to
// standard error.
namespace System.Windows
{
    internal static class MessageBox
    {
        internal static void Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
        }
    }
}
