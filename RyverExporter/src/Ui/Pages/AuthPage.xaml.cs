/*
 * Collects the sign-in details for the export. It shows either a user-name login panel or a
 * cookies panel, depending on which method the shared UserParameters selects. The password is
 * copied from the password box into those parameters as a SecureString.
 */
using RyExportLibrary.Models;

using RyExportUserControlLibrary;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RyverExporter.Ui.Pages
{
    /// <summary>
    /// Interaction logic for AuthPage.xaml
    /// </summary>
    public partial class AuthPage : Page, IWizardPage
    {
        public UserParameters Parameters { get; }
        public Page NextPage { get; }

        public AuthPage(UserParameters userParameters, Page nextPage)
        {
            Parameters = userParameters;
            // The page subscribes to the shared parameters, so a change made anywhere switches the
            // visible panel here.
            Parameters.PropertyChanged += Parameters_PropertyChanged;

            NextPage = nextPage;

            InitializeComponent();
        }

        private void Parameters_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("AuthWithUserName") || e.PropertyName.Equals("AuthWithCookies"))
            {
                // Only AuthWithCookies decides the panel. When it is false the login panel is
                // shown, whatever AuthWithUserName holds.
                if (Parameters.AuthWithCookies)
                {
                    LoginPanel.Visibility = Visibility.Hidden;
                    CookiesPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    CookiesPanel.Visibility = Visibility.Hidden;
                    LoginPanel.Visibility = Visibility.Visible;
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        /// <summary>
        /// Walks the current call stack and returns early if any frame's method is named Navigate.
        /// This ignores password-change events raised while a navigation is in progress. Only
        /// changes made outside navigation update Parameters.Password.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Check the stack trace for Navigate() method.
            var stackTrace = new StackTrace();
            var frames = stackTrace.GetFrames();
            foreach (var f in frames)
            {
                var method = f.GetMethod();
                if (method.Name.Equals("Navigate"))
                {
                    return;
                }
            }

            Parameters.Password = PasswordField.SecurePassword;
        }
    }
}
