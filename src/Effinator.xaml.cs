/*
 * Collects a connection string, project namespace, table list and options, enables Generate only
 * when the required entries are filled, and runs code generation on a BackgroundWorker. Clicking
 * Generate asks for a target folder, then packs the inputs into a six-element string array that
 * DoWork unpacks by index and hands to GenerateTemplate, which reports progress back through the
 * same worker. Progress events update the bar and status label. On completion the application
 * closes after success or cancellation, and after an error the window stays open with the button
 * re-evaluated.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;
using Effinator.Tasks;

namespace Effinator
{
    /// <summary>
    /// Interaction logic for Effinator.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// ReportProgress throws unless WorkerReportsProgress is true, and GenerateTemplate reports
        /// through this same instance.
        /// </summary>
        private BackgroundWorker backgroundWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        public MainWindow()
        {
            InitializeComponent();
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += backgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            lblStatus.Text = "Ready to Generate";
            // Select mode is the default, so a table list is needed before Generate is enabled.
            rdoSelect.IsChecked = true;
            // Sets the initial button state; with all boxes empty, Generate starts disabled.
            ValidateEntries();
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            var parameters = (string[])e.Argument;
            var targetLocation = parameters[0];
            // Names may be separated by comma or semicolon, so "Orders;Customers" and
            // "Orders,Customers" both give two names; entries are not trimmed and empty entries
            // are kept.
            var selectedTables = parameters[1].Split(new[] { ',', ';' });
            var projectNamespace = parameters[2];
            var databaseConnectionString = parameters[3];
            var generateTablesFromSelect = parameters[4];
            var generateSitemap = parameters[5];
            var generator = new GenerateTemplate(databaseConnectionString, projectNamespace, targetLocation, backgroundWorker);

            // The flags arrive as "True" or "False" from bool?.ToString() in btnGenerate_Click,
            // which bool.Parse reads back.
            if (bool.Parse(generateTablesFromSelect))
            {
                generator.Start(selectedTables, bool.Parse(generateSitemap));
            }
            else
            {
                generator.Start(bool.Parse(generateSitemap));
            }

        }

        void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // BackgroundWorker raises this on the thread that started it, so the controls can be
            // set directly here.
            prgStatus.Value = e.ProgressPercentage;

            // Every report from GenerateTemplate carries a message, so the label follows each
            // step.
            if (!string.IsNullOrEmpty(e.UserState.ToString())) lblStatus.Text = e.UserState.ToString();
        }

        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancel and success both close the application. An error leaves the window open with
            // the message shown and Generate enabled again for another try.
            if (e.Cancelled)
            {
                // The user canceled the operation.
                lblStatus.Text = "Canceled!";
                MessageBox.Show("Processing Cancelled, Application will now close", "Cancelled");

                Application.Current.Shutdown();
            }
            else if (e.Error != null)
            {
                // There was an error during the operation.
                lblStatus.Text = "Error: " + e.Error.Message;
                // Re-enables Generate if the entries are still filled, allowing a retry.
                ValidateEntries();
            }
            else
            {
                lblStatus.Text = "Done!";
                MessageBox.Show("Completed Generating your Codes!");

                Application.Current.Shutdown();
                // The operation completed normally.
            }
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.effinator.example/");
        }

        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();

            // Disabled before the dialog opens so a second run cannot start while the worker is
            // busy.
            btnGenerate.IsEnabled = false;

            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The element order must match the indexes 0 to 5 read in backgroundWorker_DoWork.
                var parameters = new[] { folderDialog.SelectedPath, txtTables.Text.Trim(), txtProjectNamespace.Text.Trim(), txtDatabaseConnectionString.Text.Trim(), rdoSelect.IsChecked.ToString(), chkGenerateSiteMap.IsChecked.ToString() };

                backgroundWorker.RunWorkerAsync(parameters);
            }
            else
            {
                // No run was started, so the button gets its state from the entries again.
                ValidateEntries();
            }
        }

        /// <summary>
        /// Generate needs a non-blank connection string and namespace, plus a table list in Select
        /// mode; if neither radio button is checked, the button keeps its state. The null checks
        /// cover the radio button fields not yet being set.
        /// </summary>
        private void ValidateEntries()
        {
            if (rdoSelect != null && rdoSelect.IsChecked == true)
            {
                if (txtDatabaseConnectionString.Text.Trim() != string.Empty && txtProjectNamespace.Text.Trim() != string.Empty && txtTables.Text.Trim() != string.Empty)
                {
                    btnGenerate.IsEnabled = true;
                }
                else
                {
                    btnGenerate.IsEnabled = false;
                }
            }

            if (rdoAll != null && rdoAll.IsChecked == true)
            {
                if (txtDatabaseConnectionString.Text.Trim() != string.Empty && txtProjectNamespace.Text.Trim() != string.Empty)
                {
                    btnGenerate.IsEnabled = true;
                }
                else
                {
                    btnGenerate.IsEnabled = false;
                }
            }
        }

        private void txtDatabaseConnectionString_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateEntries();
        }

        private void txtProjectNamespace_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateEntries();
        }

        private void rdoAll_Click(object sender, RoutedEventArgs e)
        {
            // All mode ignores the list; clearing it also raises txtTables_TextChanged when it
            // held text.
            txtTables.Text = string.Empty;
            ValidateEntries();
        }

        private void rdoSelect_Click(object sender, RoutedEventArgs e)
        {
            ValidateEntries();
        }

        private void txtTables_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ValidateEntries();
        }
    }
}
