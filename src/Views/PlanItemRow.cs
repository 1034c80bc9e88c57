using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Represents a "Filter" dropdown option, using the database filter.Id + filter.Name.
/// </summary>
namespace JALVOTRO.AstroPM.Views
{
    public class FilterOption
    {
        /// <summary>
        /// Null means the option has no database filter row behind it.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; } = "";

        /// <summary>
        /// ToString supplies the text a ComboBox shows when no display member is set, so changing
        /// it changes what the Filter dropdown displays.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// A row in the plan editor DataGrid for bracketed camera properties (gain, offset, etc.),
    /// plus a selectable "Filter" (FilterChoices), "Binning" (1x1, 2x2, etc.),
    /// "ReadoutMode" (Default/Standard) and moon profile dropdown.
    /// </summary>
    public class PlanItemRow : INotifyPropertyChanged
    {
        // The user-selected filter from the dropdown
        private FilterOption _selectedFilter;
        public FilterOption SelectedFilter
        {
            get => _selectedFilter;
            // Setters raise PropertyChanged on every assignment, even when the value is unchanged,
            // so the grid refreshes each time.
            set { _selectedFilter = value; OnChanged(); }
        }

        // The list of possible filters.
        private List<FilterOption> _filterChoices = new List<FilterOption>();
        /// <summary>
        /// SelectedFilter is not checked against this list, so a selection can point to an option
        /// that is not among the choices.
        /// </summary>
        public List<FilterOption> FilterChoices
        {
            get => _filterChoices;
            // Replacing the list notifies the grid; adding to or removing from the existing list
            // raises nothing, so assign a new list to refresh the dropdown.
            set { _filterChoices = value; OnChanged(); }
        }

        // Basic numeric fields
        private double _exposureSec = 300;
        public double ExposureSec
        {
            get => _exposureSec;
            set { _exposureSec = value; OnChanged(); }
        }

        private int _count = 20;
        public int Count
        {
            get => _count;
            set { _count = value; OnChanged(); }
        }

        private int _gain = 0;
        public int Gain
        {
            get => _gain;
            set { _gain = value; OnChanged(); }
        }

        private int _offset = 0;
        public int Offset
        {
            get => _offset;
            set { _offset = value; OnChanged(); }
        }

        // Binning string (default "1x1")
        private string _binning = "1x1";
        public string Binning
        {
            get => _binning;
            set { _binning = value; OnChanged(); }
        }

        // Readout Mode string (default "Default")
        private string _readoutMode = "Default";
        public string ReadoutMode
        {
            get => _readoutMode;
            set { _readoutMode = value; OnChanged(); }
        }

        // For the ReadoutMode ComboBox choices
        private List<string> _readoutModeChoices = new List<string> { "Default" };
        public List<string> ReadoutModeChoices
        {
            get => _readoutModeChoices;
            set { _readoutModeChoices = value; OnChanged(); }
        }

        // Binning choices for ComboBox
        public List<string> BinningChoices => new List<string>
        {
            "1x1", "2x2", "3x3", "4x4"
        };

        // ============ Moon Avoidance Profiles ============
        private MoonProfileChoice _selectedMoonProfile;
        /// <summary>
        /// The currently selected moon profile in the row's ComboBox.
        /// </summary>
        public MoonProfileChoice SelectedMoonProfile
        {
            get => _selectedMoonProfile;
            set { _selectedMoonProfile = value; OnChanged(); }
        }

        private List<MoonProfileChoice> _moonProfileChoices = new List<MoonProfileChoice>();
        /// <summary>
        /// List of moon profile options for this row.
        /// </summary>
        public List<MoonProfileChoice> MoonProfileChoices
        {
            // Like the filter list, only assigning a new list raises a change notification.
            get => _moonProfileChoices;
            set { _moonProfileChoices = value; OnChanged(); }
        }

        // ============ INotifyPropertyChanged ============

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so each setter reports its
        /// own property without passing a string.
        /// </summary>
        private void OnChanged([CallerMemberName] string n = null)
        {
            // The null-conditional check skips the call when no handler is attached, such as
            // before the row is bound.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
