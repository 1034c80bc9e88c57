using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using Microsoft.EntityFrameworkCore;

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
            CmbStatusFilter.SelectedIndex = 0;
            Loaded += (_, _) => Refresh();
        }

        // ── Loading ──

        /// <summary>Reloads every project from the database and rebuilds the cards.</summary>
        public void Refresh()
        {
            using var db = new LogbookDbContext();
            var projects = db.Projects.AsNoTracking()
                .Include(p => p.ObservingSite).Include(p => p.Telescope).Include(p => p.Camera).Include(p => p.ImagingSystem)
                .Include(p => p.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                .OrderBy(p => p.Status).ThenBy(p => p.Priority).ThenBy(p => p.TargetName)
                .ToList();
            var remotes = db.RemoteConnections.AsNoTracking().Where(r => r.IsDefault).ToList();
            _cards = projects.Select(p =>
            {
                var remote = remotes.FirstOrDefault(r => r.ObservingSiteId == p.ObservingSiteId);
                return new ProjectCardViewModel(p, remote?.ToString(), remote?.Id ?? 0);
            }).ToList();
            ApplyView();
        }

        private void ApplyView()
        {
            var view = new ListCollectionView(_cards);
            if (CmbStatusFilter.SelectedItem is ProjectStatus status)
                view.Filter = o => ((ProjectCardViewModel)o).Project.Status == status;
            if (ChkGroupByStatus.IsChecked == true)
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProjectCardViewModel.StatusText)));
            ProjectList.ItemsSource = view;
            TxtCount.Text = $"{view.Count} project(s)";
        }

        /// <summary>The card of a project, when it is in the list.</summary>
        public ProjectCardViewModel? FindCard(int projectId) => _cards.FirstOrDefault(c => c.ProjectId == projectId);

        // ── Handlers ──

        private void CmbStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) ApplyView(); }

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
