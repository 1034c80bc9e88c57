/*
 * WPF user control code-behind whose constructor only builds the XAML-defined visual tree.
 */
using System.Windows.Controls;

namespace JALVOTRO.AstroPM.Views
{
    public partial class MultiImageAnalysisPanel : UserControl
    {
        public MultiImageAnalysisPanel()
        {
            InitializeComponent();
        }
    }
}
