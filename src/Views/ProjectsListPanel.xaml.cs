using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The Projects page: one <see cref="ProjectCardViewModel"/> card per project, grouped by
    /// status or filtered to one. Opening a card or "New project" shows the project editor.
    /// </summary>
    public partial class ProjectsListPanel : UserControl
    {
        private const string AllStatuses = "All";
        private List<ProjectCardViewModel> _cards = new();

        /// <summary>Raised to open the editor: the project to edit, or null for a new one.</summary>
        public event Action<Project?>? OpenProjectRequested;

        public ProjectsListPanel()
        {
            InitializeComponent();
            CmbStatusFilter.Items.Add(AllStatuses);
            foreach (var s in Enum.GetValues<ProjectStatus>()) CmbStatusFilter.Items.Add(s);
            // This fires SelectionChanged before the panel is loaded; the IsLoaded guard ignores
            // it, and the view is first built when Loaded calls Refresh.
            CmbStatusFilter.SelectedIndex = 0;
            Loaded += (_, _) => Refresh();

            // Sync and scan events may be raised off the UI thread, so each handler is queued onto
            // the dispatcher before it touches controls or cards.
            SyncManager.ProgressChanged += id => Dispatcher.BeginInvoke(() => ShowSyncProgress(id));
            SyncManager.SyncCompleted += id => Dispatcher.BeginInvoke(() => RefreshCardCounts(id));
            RemoteScanService.Progress += (done, total) => Dispatcher.BeginInvoke(() =>
                TxtScanStatus.Text = $"Scanning remote folders {done}/{total}…");
            RemoteScanService.ScanCompleted += () => Dispatcher.BeginInvoke(() =>
            {
                TxtScanStatus.Text = "Remote scan finished.";
                BtnRescan.IsEnabled = true;
                Refresh();
            });
            SubFrameInspectionService.InspectionsChanged += () => Dispatcher.BeginInvoke(Refresh);
        }

        // ── Loading ──

        /// <summary>Reloads every project from the database and rebuilds the cards.</summary>
        public void Refresh()
        {
            using var db = new LogbookDbContext();
            // The sort is Status, then Priority, then TargetName. The status groups and the cards
            // inside them follow this order.
            var projects = db.Projects.AsNoTracking()
                .Include(p => p.ObservingSite).Include(p => p.Telescope).Include(p => p.Camera).Include(p => p.ImagingSystem)
                .Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                .OrderBy(p => p.Status).ThenBy(p => p.Priority).ThenBy(p => p.TargetName)
                .ToList();
            var remotes = db.RemoteConnections.AsNoTracking().Where(r => r.IsDefault).ToList();
            _cards = projects.Select(p =>
            {
                // Only default connections are loaded. If a site has several, the first one is
                // used. With none, the card gets null text and id 0.
                var remote = remotes.FirstOrDefault(r => r.ObservingSiteId == p.ObservingSiteId);
                return new ProjectCardViewModel(p, remote?.ToString(), remote?.Id ?? 0);
            }).ToList();
            ApplyView();
        }

        private void ApplyView()
        {
            var view = new ListCollectionView(_cards);
            // The "All" entry is a string, so it fails this test and leaves the view unfiltered.
            if (CmbStatusFilter.SelectedItem is ProjectStatus status)
                view.Filter = o => ((ProjectCardViewModel)o).Project.Status == status;
            if (ChkGroupByStatus.IsChecked == true)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProjectCardViewModel.StatusText)));
            ProjectList.ItemsSource = view;
            // Counts only the cards that pass the status filter.
            TxtCount.Text = $"{view.Count} project(s)";
        }

        /// <summary>The card of a project, when it is in the list.</summary>
        public ProjectCardViewModel? FindCard(int projectId) => _cards.FirstOrDefault(c => c.ProjectId == projectId);

        // ── Sync ──

        private void ShowSyncProgress(int projectId)
        {
            // Sync events can name a project that has no card, such as one added since the last
            // refresh.
            var card = FindCard(projectId);
            if (card == null) return;
            var progress = SyncManager.GetProgress(projectId);
            // No progress entry means no sync is known for the project, so the bar is hidden.
            if (progress == null) { card.SyncProgressVisibility = Visibility.Collapsed; return; }
            card.SyncProgressVisibility = Visibility.Visible;
            card.SyncStatusText = progress.Status;
            card.SyncPercentValue = progress.Percent;
        }

        private void RefreshCardCounts(int projectId)
        {
            var card = FindCard(projectId);
            if (card == null) return;
            using var db = new LogbookDbContext();
            // Identity resolution gives the sets of one panel the same MosaicPanel object, which
            // UpdateProgress groups by.
            var sets = db.ExposureSets.AsNoTrackingWithIdentityResolution()
                .Include(es => es.Filter).Include(es => es.MosaicPanel)
                .Where(es => es.MosaicPanel.ProjectId == projectId).ToList();
            card.UpdateProgress(sets);
            // Runs after the counts are reloaded, so the bar disappears once the sync manager
            // drops the project's progress.
            ShowSyncProgress(projectId);
        }

        private void BtnSyncCard_Click(object sender, RoutedEventArgs e)
        {
            // The card template puts its view model in Tag. A click from any other sender is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not ProjectCardViewModel card) return;
            SyncManager.StartSync(card.ProjectId);
            ShowSyncProgress(card.ProjectId);
        }

        private void BtnRescan_Click(object sender, RoutedEventArgs e)
        {
            // Re-enabled only by the ScanCompleted handler.
            BtnRescan.IsEnabled = false;
            TxtScanStatus.Text = "Scanning remote folders…";
            // Not awaited. Progress and completion reach the panel through the RemoteScanService
            // events.
            _ = RemoteScanService.ScanAllProjectsAsync();
        }

        // ── Sharing ──

        private void BtnShareCard_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ProjectCardViewModel card) return;
            var dlg = new SaveFileDialog
            {
                FileName = (string.IsNullOrWhiteSpace(card.Project.Name) ? card.TargetName : card.Project.Name) + SharedProjectService.ShareFileExtension,
                Filter = $"AstroPM project (*{SharedProjectService.ShareFileExtension})|*{SharedProjectService.ShareFileExtension}",
            };
            // ShowDialog returns null or false when the user cancels.
            if (dlg.ShowDialog() != true) return;
            try
            {
                SharedProjectService.Export(card.ProjectId, dlg.FileName);
                DarkMessageBox.Show($"Project shared to\n{dlg.FileName}", "Share Project", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Could not share the project:\n{ex.Message}", "Share Project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImportShared_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = $"AstroPM project (*{SharedProjectService.ShareFileExtension})|*{SharedProjectService.ShareFileExtension}",
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var preview = SharedProjectService.ReadPreview(dlg.FileName);
                var choices = SharedProjectImportDialog.Ask(preview, Window.GetWindow(this));
                // Null means the user cancelled the import dialog, so nothing is imported and the
                // list is not reloaded.
                if (choices == null) return;
                SharedProjectService.CommitImport(dlg.FileName, choices);
                Refresh();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Could not import the project:\n{ex.Message}", "Import Project", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── Handlers ──

        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyView(); }

        /// <summary>
        /// Skipped until the panel is loaded, because the first Refresh builds the view with the
        /// current checkbox state anyway.
        /// </summary>
        private void ChkGroupByStatus_Changed(object sender, RoutedEventArgs e) { if (IsLoaded) ApplyView(); }

        private void BtnNewProject_Click(object sender, RoutedEventArgs e) => OpenProjectRequested?.Invoke(null);

        private void BtnOpenCard_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is ProjectCardViewModel card) OpenProjectRequested?.Invoke(card.Project);
        }

        private void ProjectList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ProjectList.SelectedItem is ProjectCardViewModel card) OpenProjectRequested?.Invoke(card.Project);
        }
    }
}
