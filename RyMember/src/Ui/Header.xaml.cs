/*
 * Header bar holding the Auth and Export navigation buttons and a help link. It tracks which page
 * is highlighted and whether navigation is allowed, and repaints both buttons whenever either
 * changes. Init must be called before any button is clicked, since the click handlers navigate
 * using the page references and navigation service it stores.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

using RyMember.Ui.Pages;

namespace RyMember.Ui
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl, INotifyPropertyChanged
    {
        private static Brush selectedForeground = Brushes.Blue;
        private static Brush unselectedForeground = Brushes.Black;
        private static Brush disabledForeground = Brushes.DarkGray;
        private static Brush selectedBackground = Brushes.Snow;
        /// <summary>
        /// These brushes are shared by every Header instance, and the constructor copies
        /// HeaderGrid's background into both of them, so the most recently constructed Header sets
        /// them for all.
        /// </summary>
        private static Brush disabledBackground;
        private static Brush unselectedBackground;

        private AuthPage _authPage;
        private ExportPage _exportPage;

        private NavigationService _nav;
        private Uri _userGuideUri;
        private string _version;
        private Page _highlightedPage;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Version
        {
            get { return _version; }
            set { _version = value; OnPropertyChanged(); }
        }

        private bool _isEnabled = true;

        public Header()
        {
            InitializeComponent();
            unselectedBackground = HeaderGrid.Background;
            disabledBackground = HeaderGrid.Background;
        }

        internal void Init(AuthPage authPage, ExportPage exportPage,
           NavigationService nav, Uri userGuideUri, string version)
        {
            _authPage = authPage;
            _exportPage = exportPage;
            _nav = nav;
            _userGuideUri = userGuideUri;
            Version = version;

            // This only records the highlighted page; its colours are not applied until
            // HighlightPage, Enable or Disable calls UpdateButtonStates.
            _highlightedPage = authPage;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means that a handler removed after the null check cannot
            // lead to invoking null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        internal void HighlightPage(Page page)
        {
            _highlightedPage = page;
            UpdateButtonStates();
        }

        internal void Disable()
        {
            _isEnabled = false;
            UpdateButtonStates();
        }

        internal void Enable()
        {
            _isEnabled = true;
            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            UpdateButtonState(Auth, _highlightedPage is AuthPage, _isEnabled);
            UpdateButtonState(Export, _highlightedPage is ExportPage, _isEnabled);
        }

        /// <summary>
        /// The highlighted check comes first, so the current page's button keeps the selected
        /// colours even while disabled, although IsEnabled still turns it off; for example, Disable
        /// during an export on the Export page leaves Export blue on snow but unclickable, and Auth
        /// dark grey.
        /// </summary>
        private static void UpdateButtonState(Button button, bool highlighted, bool enabled)
        {
            button.IsEnabled = enabled;
            if (highlighted)
            {
                button.Foreground = selectedForeground;
                button.Background = selectedBackground;
            }
            else if (enabled)
            {
                button.Foreground = unselectedForeground;
                button.Background = unselectedBackground;
            }
            else
            {
                button.Foreground = disabledForeground;
                button.Background = disabledBackground;
            }
        }

        private void Auth_Click(object sender, RoutedEventArgs e)
        {
            _nav.Navigate(_authPage);
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            _nav.Navigate(_exportPage);
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // Opens the user guide address through the shell, which normally passes it to the
            // default browser.
            Process.Start(new ProcessStartInfo(_userGuideUri.AbsoluteUri));
        }
    }
}
