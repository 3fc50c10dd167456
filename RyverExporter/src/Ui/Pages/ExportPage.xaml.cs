/*
 * Runs the export and shows its progress. On creation it writes a banner to the shared
 * ProgressOutput. On the export click it disables its own buttons, shades the statistics boxes for
 * the chosen options and calls the window's pre callback. It then validates the parameters, builds
 * a Ryver API object and runs the exporter. After that it calls the post callback and re-enables
 * the buttons. Validation and connection failures are shown both in a message box and in the
 * output log.
 */
using RyExportLibrary.Helpers;
using RyExportLibrary.Models;
using RyExportUserControlLibrary;
using RyverExporter.Exporters;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RyverExporter.Ui.Pages
{
    /// <summary>
    /// Interaction logic for ExportPage.xaml
    /// </summary>
    public partial class ExportPage : Page, IWizardPage
    {
        /// <summary>
        /// A relative path, so it resolves against the process's current working directory.
        /// </summary>
        private const string AssetFolderPath = ".\\assets\\templates";

        public UserParameters Parameters { get; }
        public ProgressOutput Output { get; }
        public RunStatistics Statistics { get; }
        public Page NextPage { get; }

        /// <summary>
        /// Supplied by the owning window. They run immediately before and after each export
        /// attempt, whether or not the export actually starts.
        /// </summary>
        private Action _pre, _post;

        public ExportPage(UserParameters userParameters, Page nextPage, Action pre, Action post)
        {
            Parameters = userParameters;
            NextPage = nextPage;
            _pre = pre;
            _post = post;
            Output = new ProgressOutput();
            Statistics = RunStatistics.CurrentInstance;
            InitializeComponent();
            var productName = Assembly.GetExecutingAssembly().GetName().Name;
            var version = Versions.GetFullVersion(Assembly.GetExecutingAssembly());
            Output.Add("RyExport, an independent exporter for Ryver shared collaboration data");
            Output.Add(productName + ", version " + version);
            Output.AddBlankLine();

            // The item limit comes from ExportLimits.ItemLimit and is cast to int for display.
            Output.Add("➤ EVALUATION VERSION: Exports are limited to " + (int)ExportLimits.ItemLimit() + " items or 2 pages, in each team, forum, or chat channel");
            Output.Add("➤ Please visit https://www.vendor.example/ to purchase a licensed version");
            Output.AddBlankLine();

            Output.Add("Ready to start export");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until the whole attempt completes, so a second export
            // cannot start while one is awaited.
            ExportButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            UpdateStatisticsBoxesToReflectUserOptions();
            _pre();
            await Export();
            _post();
            ExportButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
            // The close button is made visible after the first attempt and stays visible after
            // that.
            CloseButton.Visibility = Visibility.Visible;
        }

        private void UpdateStatisticsBoxesToReflectUserOptions()
        {
            UpdateStatisticsBox(TeamsBox, Parameters.ExportTeams);
            UpdateStatisticsBox(ForumsBox, Parameters.ExportForums);
            // Task categories, tasks, topics and chats are treated as active when either teams or
            // forums are exported.
            UpdateStatisticsBox(TaskCategoriesBox, Parameters.ExportTeams || Parameters.ExportForums);
            UpdateStatisticsBox(TasksBox, Parameters.ExportTeams || Parameters.ExportForums);
            UpdateStatisticsBox(TopicsBox, Parameters.ExportTeams || Parameters.ExportForums);
            UpdateStatisticsBox(ChatsBox, Parameters.ExportTeams || Parameters.ExportForums);
            UpdateStatisticsBox(CommentsBox, Parameters.ExportComments);
            UpdateStatisticsBox(AttachmentsBox, Parameters.ExportAttachments);
            UpdateStatisticsBox(AttachmentBytesBox, Parameters.ExportAttachments);
            UpdateStatisticsBox(EntitiesBox, Parameters.ExportEntities);
        }

        /// <summary>
        /// A GhostWhite background marks a statistic that this run will fill, and LightGray marks
        /// one the chosen options exclude.
        /// </summary>
        private static void UpdateStatisticsBox(Border boxBorder, bool isExported)
        {
            if (isExported)
            {
                boxBorder.Background = Brushes.GhostWhite;
            }
            else
            {
                boxBorder.Background = Brushes.LightGray;
            }
        }

        private async Task Export()
        {
            // The log file path is cleared at the start of every attempt.
            Output.SetLogFilePath(null);
            // IsValid returns null when the parameters are acceptable, and otherwise returns the
            // message to show.
            var validationResult = Parameters.IsValid();
            if (validationResult != null)
            {
                ReportValidationMessageToUser(validationResult);
            }
            else
            {
                Output.AddBlankLine();
                Output.Add($"Exporting {Parameters.OrganisationName}");
                await CreateExporterAndDoExport();
            }
        }

        private async Task CreateExporterAndDoExport()
        {
            var exporter = new RyverExporter.Exporters.RyverExporter(Output, AssetFolderPath, Parameters);
            // Returns null when constructing the API throws. That failure has already shown its
            // own message box, so the user then sees a second, connection-focused warning.
            var api = CreateRyverApi(Parameters);
            if (api == null)
            {
                ReportApiCreationErrorToUser();
            }
            else
            {
                // The owning window is passed to the exporter along with the API object.
                await exporter.ExportAsync(api, Window.GetWindow(this));
            }
        }

        private void ReportApiCreationErrorToUser()
        {
            var reason = "Unable to connect to Ryver. Please check the Organisation Name.";
            MessageBox.Show(Window.GetWindow(this), reason, "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            Output.AddBlankLine();
            Output.Add(reason);
        }

        private void ReportValidationMessageToUser(string validationMessage)
        {
            var advice = "Please check the parameters before exporting.";
            MessageBox.Show(Window.GetWindow(this), validationMessage + "\n" + advice, "RyExport", MessageBoxButton.OK, MessageBoxImage.Warning);
            Output.AddBlankLine();
            Output.Add(validationMessage);
            Output.Add(advice);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Any exception from the RyverApi constructor is caught and shown with its message, and
        /// the method returns null so the caller can report the failure.
        /// </summary>
        private RyverApi CreateRyverApi(UserParameters parameters)
        {
            RyverApi api = null;
            try
            {
                api = new RyverApi(parameters);
            }
            catch (Exception e)
            {
                var reason = "Unable to create a Ryver Api object. \nException: " + e.Message;
                MessageBox.Show(Window.GetWindow(this), reason, "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return api;
        }
    }
}
