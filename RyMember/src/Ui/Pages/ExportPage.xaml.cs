/*
 * Final wizard page that runs the export and shows its progress log and statistics. Clicking
 * Export locks the page's buttons, shades the statistics boxes for the areas to be exported, and
 * calls the owner's pre action. It then validates the parameters, builds an API object and an
 * exporter, awaits the export, calls the post action and unlocks the buttons. A failure in
 * validation or in creating the API is reported in a message box and in the progress output, and
 * the run ends without exporting.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

using RyExportLibrary.Helpers;
using RyExportLibrary.Models;

using RyExportUserControlLibrary;

namespace RyMember.Ui.Pages
{
    /// <summary>
    /// Interaction logic for ExportPage.xaml
    /// </summary>
    public partial class ExportPage : Page, IWizardPage
    {
        private Action _pre;
        private Action _post;
        public UserParameters Parameters { get; }
        public ProgressOutput Output { get; }
        public RunStatistics Statistics { get; }
        public Page NextPage { get; }

        public ExportPage(UserParameters userParameters, Page nextPage, Action pre, Action post)
        {
            Parameters = userParameters;
            NextPage = nextPage;
            _pre = pre;
            _post = post;

            Output = new ProgressOutput();
            // This is taken from RunStatistics.CurrentInstance, the same property the window reads
            // to block navigation while an export is running.
            Statistics = RunStatistics.CurrentInstance;
            InitializeComponent();

            //Requires .Net 4.7.2. See https://github.com/dotnet/wpf/issues/111
            var productName = Assembly.GetExecutingAssembly().GetName().Name;
            var fullVersion = Versions.GetFullVersion(Assembly.GetExecutingAssembly());

            Output.Add("RyMember, an independent exporter for Ryver members' personal data");
            Output.Add($"{productName}, version {fullVersion}");
            Output.AddBlankLine();

            Output.Add($"➤ EVALUATION VERSION: Exports are limited to {(int)ExportLimits.ItemLimit()} items or 2 pages, in each area");
            Output.Add("➤ Please visit https://www.vendor.example/ to purchase a licensed version");

            Output.AddBlankLine();
            Output.Add("Ready to start export");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        /// <summary>
        /// This is async void because it is an event handler. Awaiting keeps the UI thread
        /// responsive, while both buttons stay disabled so that no second run or close can start
        /// mid-export. The Close button is revealed only after a run has returned.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            ExportButton.IsEnabled = false;
            CloseButton.IsEnabled = false;

            UpdateStatisticsBoxesToReflectUserOptions(); 
            _pre();
            await Export();
            _post();

            ExportButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
            CloseButton.Visibility = Visibility.Visible;
        }

        private void UpdateStatisticsBoxesToReflectUserOptions()
        {
            // Task categories, tasks, topics and chats count for any of teams, forums or personal
            // data, and entities for entities or personal data. With the window's settings
            // (personal data, comments and attachments on, entities off), every box is GhostWhite;
            // with every option off, every box is LightGray.
            UpdateStatisticsBox(TaskCategoriesBox, Parameters.ExportTeams || Parameters.ExportForums || Parameters.ExportPersonalData);
            UpdateStatisticsBox(TasksBox, Parameters.ExportTeams || Parameters.ExportForums || Parameters.ExportPersonalData);
            UpdateStatisticsBox(TopicsBox, Parameters.ExportTeams || Parameters.ExportForums || Parameters.ExportPersonalData);
            UpdateStatisticsBox(ChatsBox, Parameters.ExportTeams || Parameters.ExportForums || Parameters.ExportPersonalData);
            UpdateStatisticsBox(CommentsBox, Parameters.ExportComments);
            UpdateStatisticsBox(AttachmentsBox, Parameters.ExportAttachments);
            UpdateStatisticsBox(AttachmentBytesBox, Parameters.ExportAttachments); 
            UpdateStatisticsBox(EntitiesBox, Parameters.ExportEntities || Parameters.ExportPersonalData);
        }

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
            // The log path is cleared at the start of every run, before validation, so it is reset
            // even when the run stops on invalid parameters.
            Output.SetLogFilePath(null);
            // A null result is treated as valid; any other string is shown to the user and ends
            // the run.
            var validationMessage = Parameters.IsValid();
            if (validationMessage != null)
            {
                ReportValidationMessageToUser(validationMessage);
                return;
            }

            Output.AddBlankLine();
            Output.Add("Exporting user " + Parameters.UserName);
            await CreateExporterAndDoExport();
        }

        private async Task CreateExporterAndDoExport()
        {
            // The exporter is created before the API object and is simply dropped if the API
            // cannot be made.
            var exporter = new Exporters.RyverPersonalExporter(Output, "RyMember.assets.templates", Parameters);
            var api = CreateRyverApi(Parameters);
            if (api == null)
            {
                // When the constructor threw, CreateRyverApi has already shown the exception
                // message, so the user then sees this second dialog about the organisation name.
                ReportApiCreationErrorToUser();
                return;
            }

            await exporter.ExportAsync(api, Window.GetWindow(this));
        }

        private void ReportApiCreationErrorToUser()
        {
            var errorMessage = $"Unable to connect to Ryver. Please check the Organisation Name.";
            MessageBox.Show(Window.GetWindow(this), errorMessage,
                "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);

            Output.AddBlankLine();
            Output.Add(errorMessage);
        }

        private void ReportValidationMessageToUser(string validationMessage)
        {
            var helpMessage = "Please check the parameters before exporting.";
            MessageBox.Show(Window.GetWindow(this), validationMessage + "\n" + helpMessage,
                "RyExport", MessageBoxButton.OK, MessageBoxImage.Exclamation);

            Output.AddBlankLine();
            Output.Add(validationMessage);
            Output.Add(helpMessage);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Any exception from the constructor is caught and shown, and null is returned so the
        /// caller can stop the run; only the exception's Message is displayed, not its stack trace.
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
                var errorMessage = "Unable to create a Ryver Api object. \n" +
                      "Exception: " + e.Message;

                MessageBox.Show(Window.GetWindow(this), errorMessage,
                    "RyExport: Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            return api;
        }
    }
}
