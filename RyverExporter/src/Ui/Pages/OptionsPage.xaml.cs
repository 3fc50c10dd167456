/*
 * Presents the export options, bound to the shared UserParameters, and links to the auth page as
 * the next wizard step.
 */
using RyExportLibrary.Models;

using RyExportUserControlLibrary;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RyverExporter.Ui.Pages
{
    /// <summary>
    /// Interaction logic for OptionsPage.xaml
    /// </summary>
    public partial class OptionsPage : Page, IWizardPage
    {
        public UserParameters Parameters { get; }
        public Page NextPage { get; }

        public OptionsPage(UserParameters userParameters, Page nextPage)
        {
            Parameters = userParameters;
            NextPage = nextPage;
            InitializeComponent();
        }

        /// <summary>
        /// Moves keyboard focus to the first focusable element each time the page loads.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }
}
