/*
 * Main window that wires up the two-page wizard. It creates one UserParameters object shared by
 * both pages, presets it for a personal-data export, hands the pages and the frame's navigation
 * service to the header, and shows the sign-in page first. The Next button follows each page's
 * NextPage, and every navigation is cancelled while an export is running.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using RyMember.Ui.Pages;
using RyExportUserControlLibrary;

namespace RyMember.Ui
{
    /// <summary>
    /// Interaction logic for RyMemberWindow.xaml
    /// </summary>
    public partial class RyMemberWindow : Window
    {
        private readonly UserParameters userParameters;
        private readonly AuthPage authPage;
        private readonly ExportPage exportPage;

        public RyMemberWindow()
        {
            InitializeComponent();

            userParameters = new UserParameters();
            ConfigureParametersForPersonalDataOnly();

            // The export page is created first because the sign-in page takes it as its NextPage;
            // the export page's own NextPage is null, which hides the Next button there. Its pre
            // and post actions disable and re-enable the header around each export run.
            exportPage = new ExportPage(userParameters, null, () => Header.Disable(), () => Header.Enable());
            authPage = new AuthPage(userParameters, exportPage);

            //Requires .Net 4.7.2. See https://github.com/dotnet/wpf/issues/111
            var version = Versions.GetMajorMinorVersion(Assembly.GetExecutingAssembly());

            this.Header.Init(authPage, exportPage,
                NavigationFrame.NavigationService, GetUserGuideUri(), version);

            NavigationFrame.Navigate(authPage);
        }

        private void ConfigureParametersForPersonalDataOnly()
        {
            userParameters.AuthWithCookies = false;
            userParameters.AuthWithUserName = true;

            userParameters.ExportAttachments = true;
            userParameters.ExportComments = true;
            userParameters.ExportEntities = false;
            userParameters.ExportForums = false;
            userParameters.ExportTeams = false;

            userParameters.RequestZip = true;

            userParameters.ExportPersonalData = true;
        }

        private static Uri GetUserGuideUri()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return new Uri($"https://www.vendor.example/rymemberuserguide-{version.Major}-{version.Minor}");
        }

        private void OnClickNextButton(object sender, RoutedEventArgs e)
        {
            var wp = NavigationFrame.Content as IWizardPage;
            if (wp == null) return;
            var nextPage = wp.NextPage;
            if (nextPage == null) return;

            NavigationFrame.Navigate(nextPage);
        }

        private void NavigationFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Content that is not a Page gives null, which leaves neither header button
            // highlighted.
            this.Header.HighlightPage(e.Content as Page);

            var wp = e.Content as IWizardPage;
            if (wp?.NextPage == null)
            {
                BtnNext.Visibility = Visibility.Hidden;
                BtnNext.IsEnabled = false;
                return;
            }
            BtnNext.IsEnabled = true;
            BtnNext.Visibility = Visibility.Visible;
        }

        private void NavigationFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancelling here blocks every route away from the current page during an export,
            // including the header buttons and Next.
            if (RunStatistics.CurrentInstance.ExportRunning)
            {
                e.Cancel = true;
            }
        }
    }
}
