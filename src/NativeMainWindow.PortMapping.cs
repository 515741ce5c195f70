// The main window's side of port mapping: what StartDirectDesktop hands a PortMappingSession and how it reports the outcome.
using System;
using System.Windows;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        /// <summary>
        /// False while the signed-in server's untrusted certificate is accepted (the sign-in
        /// setting), so a mapping through it needs TrustSelectedServer.
        /// </summary>
        private bool verifyingServerCertificate { get { return client == null || !client.ignoreCert; } }

        private int GetGuidanceFlags() { return persian ? PortMappingSession.PersianTexts : 0; }

        /// <summary>
        /// A timeout carries no text of the router's own, so the caller shows its expired-code or
        /// offline hint instead.
        /// </summary>
        private static string RouterFailureMessage(Exception ex)
        {
            return ex is TimeoutException || ex is OperationCanceledException ? string.Empty : ex.Message;
        }

        private void UpdateStatus(string text)
        {
            selectionStatus.Text = text;
            selectionStatus.Foreground = Brush("#1BAA68");
        }
    }
}
