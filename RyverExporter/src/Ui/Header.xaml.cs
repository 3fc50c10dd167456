/*
 * Builds the wizard's navigation header: one button per page, a help button and a bindable version
 * string. Init must run before any click, since it supplies the page instances, the navigation
 * service and the user guide address that the click handlers use. The window calls HighlightPage
 * after each navigation and Disable or Enable around an export. Each of these calls resets the
 * enabled state and colours of all four page buttons through UpdateButtonStates.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System;
using System.Windows.Media;
using System.Windows.Navigation;

using RyverExporter.Ui.Pages;
using System.Windows;
using System.Diagnostics;

namespace RyverExporter.Ui
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These brushes are static, so every Header instance shares them.
        /// </summary>
        private static Brush selectedForeground = Brushes.Blue;
        private static Brush unselectedForeground = Brushes.Black;
        private static Brush disabledForeground = Brushes.DarkGray;
        /// <summary>
        /// Set from the grid background in the constructor, so a disabled, unhighlighted button
        /// looks like the header behind it.
        /// </summary>
        private static Brush disabledBackground;

        private static Brush selectedBackground = Brushes.Snow;
        private static Brush unselectedBackground;

        /// <summary>
        /// These page instances and the navigation service stay null until Init runs, so a click
        /// before then would throw.
        /// </summary>
        private WelcomePage _welcomePage;
        private OptionsPage _optionsPage;
        private AuthPage _authPage;
        private ExportPage _exportPage;
        private bool _isEnabled = true;
        private NavigationService _nav;
        private Uri _userGuideUri;
        private string _version;
        /// <summary>
        /// Init starts this at the welcome page, so the Intro button is highlighted on the first
        /// refresh.
        /// </summary>
        private Page _highlightedPage;

        /// <summary>
        /// Raises PropertyChanged on every set, even if the value is the same, so any binding to
        /// Version refreshes.
        /// </summary>
        public string Version
        {
            get => _version;
            set 
            { 
                _version = value;
                OnPropertyChanged();
            }
        }

        public Header()
        {
            InitializeComponent();

            // The static background fields are overwritten each time a Header is constructed, so
            // they hold the grid background of the last one built.
            unselectedBackground = HeaderGrid.Background;
            disabledBackground = HeaderGrid.Background;
        }

        internal void Init(WelcomePage welcomePage, OptionsPage optionsPage, AuthPage authPage, ExportPage exportPage, NavigationService nav, Uri userGuideUri, string version)
        {
            _welcomePage = welcomePage;
            _optionsPage = optionsPage;
            _authPage = authPage;
            _exportPage = exportPage;
            _nav = nav;
            _userGuideUri = userGuideUri;
            Version = version;
            _highlightedPage = welcomePage;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Passing null, or a page that is none of the four types, leaves no button highlighted,
        /// because each `is` check below fails.
        /// </summary>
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

        /// <summary>
        /// The page type decides which button is highlighted, and the single _isEnabled flag
        /// enables or disables all four buttons together.
        /// </summary>
        private void UpdateButtonStates()
        {
            UpdateButtonState(Intro, _highlightedPage is WelcomePage, _isEnabled);
            UpdateButtonState(Options, _highlightedPage is OptionsPage, _isEnabled);
            UpdateButtonState(Auth, _highlightedPage is AuthPage, _isEnabled);
            UpdateButtonState(Export, _highlightedPage is ExportPage, _isEnabled);
        }

        /// <summary>
        /// The highlighted style wins over the disabled style. For example, after Disable while the
        /// export page is shown, the Export button is disabled but keeps the selected colours, and
        /// the other three turn dark gray.
        /// </summary>
        private static void UpdateButtonState(Button button, bool highlighted, bool enabled)
        {
            button.IsEnabled = enabled;
            if (highlighted)
            {
                button.Foreground = selectedForeground;
                button.Background = selectedBackground;
            }
            else
            {
                if (enabled)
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
        }

        private void Intro_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _nav.Navigate(_welcomePage);
        }

        private void Options_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _nav.Navigate(_optionsPage);
        }

        private void Auth_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _nav.Navigate(_authPage);
        }

        private void Export_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _nav.Navigate(_exportPage);
        }

        private void Help_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(_userGuideUri.AbsoluteUri));
        }
    }
}
