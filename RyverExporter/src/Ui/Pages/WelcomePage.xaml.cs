using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using RyExportUserControlLibrary;

namespace RyverExporter.Ui.Pages
{
    ///<summary>Interaction logic for WelcomePage.xaml</summary>
    public partial class WelcomePage : IWizardPage
    {
        public Page NextPage { get; }
        private string welcomeHtml;
        private bool _altPressed = false;
        private bool _ctlPressed = false;

        public WelcomePage(Page nextPage)
        {
            NextPage = nextPage;
            InitializeComponent();
            welcomeHtml = File.ReadAllText(".\\assets\\help\\welcome.html");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            WelcomeBrowser.NavigateToString(welcomeHtml);
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            // Alt or Ctrl may already be held when the page loads, and their key-down never
            // reached this page, so the flags are seeded from the live keyboard state.
            ProcessCurrentKeyState();
        }

        // grab any URL clicks and open them in a seperate window
        private void WelcomeBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // A null Uri is the NavigateToString load of the help page itself, so it must pass;
            // every link with a Uri is cancelled and handed to the system browser.
            if (e.Uri != null)
            {
                e.Cancel = true; // cancel embedded browser
                Process.Start(new ProcessStartInfo { FileName = e.Uri.ToString() });
            }
        }

        private void WelcomeBrowser_KeyDown(object sender, KeyEventArgs e)
        {
            ProcessKeyEvent(e, true);
        }

        private void WelcomeBrowser_KeyUp(object sender, KeyEventArgs e)
        {
            ProcessKeyEvent(e, false);
        }

        /// <summary>
        /// Both the preview and the bubbling key events land here, so a key can be processed twice;
        /// setting Handled and updating the flags give the same result each time.
        /// </summary>
        private void ProcessKeyEvent(KeyEventArgs e, bool isDown)
        {
            var modifierKey = e.Key;
            // With Alt held WPF reports Key.System and the real key in SystemKey, so Alt+Left and
            // Alt+Right only match after this unwrapping.
            if (modifierKey == Key.System)
            {
                modifierKey = e.SystemKey;
            }
            else if (modifierKey == Key.ImeProcessed)
            {
                modifierKey = e.ImeProcessedKey;
            }

            switch (modifierKey)
            {
                case Key.F5:
                    e.Handled = true; // disable refresh as it drops the embedded page
                    break;
                case Key.Apps:
                    e.Handled = true; // disable the context menu key
                    break;
                case Key.L:
                    if (_ctlPressed) e.Handled = true; // disable ctrl L as it opens the address dialog
                    break;
                case Key.N:
                    if (_ctlPressed) e.Handled = true; // disable ctrl N as it opens a new uncontrolled window
                    break;
                case Key.O:
                    if (_ctlPressed) e.Handled = true; // disable ctrl O as it opens the file open dialog
                    break;
                // Alt+Right and Alt+Left move the wizard's own page history rather than the
                // embedded browser's history.
                case Key.Right:
                    if (_altPressed)
                    {
                        e.Handled = true;// discount the embedded browser from navigating as this goes back to the help page after moving out of the front page
                        NavigateForward();
                    }
                    break;
                case Key.Left:
                    if (_altPressed)
                    {
                        e.Handled = true; // discount the embedded browser from navigating as this goes back to the help page after moving out of the front page
                        NavigateBackward();
                    }
                    break;
                // The modifier flags follow key-down and key-up, so a release the page never sees
                // leaves a flag set until the next load reseeds it.
                case Key.LeftAlt:
                case Key.RightAlt:
                    _altPressed = isDown;
                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    _ctlPressed = isDown;
                    break;
            }
        }

        private void ProcessCurrentKeyState()
        {
            _altPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            _ctlPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }

        private void NavigateForward()
        {
            // GoForward and GoBack throw when no entry exists, so each is guarded by its Can
            // check.
            if (NavigationService.CanGoForward) NavigationService.GoForward();
        }
        
        private void NavigateBackward()
        {
            if (NavigationService.CanGoBack) NavigationService.GoBack();
        }
    }
}
