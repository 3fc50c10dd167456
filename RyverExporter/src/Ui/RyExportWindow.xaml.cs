/*
 * Hosts the export wizard. It creates one shared UserParameters and the four pages. It hands those
 * pages to the header, then shows the welcome page in the navigation frame. It also drives the
 * Next button, refreshes the header highlight after each navigation, and blocks navigation while
 * an export is running.
 */
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;

using RyExportUserControlLibrary;

using RyverExporter.Ui.Pages;

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RyverExporter.Ui
{
    /// <summary>
    /// Interaction logic for RyExportWindow.xaml
    /// </summary>
    public partial class RyExportWindow : Window
    {
        private readonly UserParameters userParameters;
        private readonly WelcomePage welcomePage;
        private readonly OptionsPage optionsPage;
        private readonly AuthPage authPage;
        private readonly ExportPage exportPage;

        public RyExportWindow()
        {
            InitializeComponent();
            userParameters = new UserParameters();
            // The pages are built from last to first, because each constructor needs its next
            // page. The export page gets null, so it ends the chain. Its pre and post callbacks
            // disable and re-enable the header around an export.
            exportPage = new ExportPage(userParameters, null, () => Header.Disable(), () => Header.Enable());
            authPage = new AuthPage(userParameters, exportPage);
            optionsPage = new OptionsPage(userParameters, authPage);
            welcomePage = new WelcomePage(optionsPage);

            var version = Versions.GetMajorMinorVersion(Assembly.GetExecutingAssembly());
            Header.Init(welcomePage, optionsPage, authPage, exportPage, NavigationFrame.NavigationService, GetUserGuideUri(), version);

            NavigationFrame.Navigate(welcomePage);
        }

        private static Uri GetUserGuideUri()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Builds the guide address from only the major and minor assembly version numbers.
            var url = $"https://www.vendor.example/ryexportuserguide-{version.Major}-{version.Minor}";
            return new Uri(url);
        }

        private void OnClickNextButton(object sender, RoutedEventArgs e)
        {
            // Next does nothing if the frame's content is not a wizard page or has no next page.
            if (!(NavigationFrame.Content is IWizardPage page))
                return;

            if (page.NextPage == null)
                return;

            NavigationFrame.Navigate(page.NextPage);
        }

        private void NavigationFrame_Navigated(object sender, NavigationEventArgs e)
        {
            Header.HighlightPage(e.Content as Page);

            var page = e.Content as IWizardPage;

            // The Next button is hidden and disabled on the export page, whose NextPage is null,
            // and on any content that is not a wizard page.
            if (page?.NextPage == null)
            {
                BtnNext.Visibility = Visibility.Hidden;
                BtnNext.IsEnabled = false;
            }
            else
            {
                BtnNext.IsEnabled = true;
                BtnNext.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Cancels every navigation, whether from Next or a header button, while RunStatistics
        /// reports an export in progress.
        /// </summary>
        private void NavigationFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (RunStatistics.CurrentInstance.ExportRunning)
                e.Cancel = true;
        }
    }
}
