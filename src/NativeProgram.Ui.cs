// NativeProgram.Ui: the plain message and yes/no question of the temporary-agent and update flows, shown through SystemMessage.
using System.Threading;
using System.Windows;

namespace MeshCentralRouter
{
    internal static partial class NativeProgram
    {
        /// <summary>
        /// A warning with an OK button, in Persian layout when the UI culture is Persian (ShowLogin
        /// sets it from the language).
        /// </summary>
        internal static void ShowMessage(Window owner, string message, string caption)
        {
            ShowMessage(owner, message, caption, MessageBoxImage.Warning, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "fa");
        }

        internal static void ShowMessage(Window owner, string message, string caption, MessageBoxImage image, bool rightToLeft)
        {
            SystemMessage(owner, message, caption, MessageBoxButton.OK, image, rightToLeft);
        }

        /// <summary>
        /// True only when Yes was chosen; closing the question counts as No.
        /// </summary>
        internal static bool Ask(Window owner, string message, string caption, bool rightToLeft)
        {
            return SystemMessage(owner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, rightToLeft) == MessageBoxResult.Yes;
        }
    }
}
