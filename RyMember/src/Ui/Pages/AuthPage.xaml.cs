/*
 * Wizard page for entering sign-in details, bound to the shared UserParameters. It switches
 * between the login and cookies panels as the authentication mode changes, and copies the password
 * box's SecurePassword into the parameters.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;

using RyExportUserControlLibrary;
using RyExportLibrary.Models;

namespace RyMember.Ui.Pages
{
    /// <summary>
    /// Interaction logic for AuthPage.xaml
    /// </summary>
    public partial class AuthPage : Page, IWizardPage
    {
        public UserParameters Parameters { get; }

        public AuthPage(UserParameters userParameters, Page nextPage)
        {
            Parameters = userParameters;
            // Because the subscription starts here, flags set on the parameters before
            // construction do not trigger the handler, so the panels start with the visibility
            // given in the markup.
            Parameters.PropertyChanged += Parameters_PropertyChanged;
            NextPage = nextPage;

            InitializeComponent();
        }



        public Page NextPage { get; }

        private void Parameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two authentication-mode properties matter, and AuthWithCookies alone
            // decides which panel is shown.
            if (!e.PropertyName.Equals("AuthWithUserName") && !e.PropertyName.Equals("AuthWithCookies")) return;

            if (Parameters.AuthWithCookies)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                CookiesPanel.Visibility = Visibility.Visible;
            }
            else
            {
                CookiesPanel.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Visible;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }


        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var st = new StackTrace();
            // Frames are matched by method name only, so a method named Navigate anywhere up the
            // call stack is enough to skip the copy.
            foreach (var frame in st.GetFrames())
            {
                //if the stack is being unwound due to navigate to another page, 
                //do not copy the password into the Parameters object
                if (frame.GetMethod().Name.Equals("Navigate"))
                {
                    return;
                }
            }

            Parameters.Password = PasswordField.SecurePassword;
        }
    }
}
