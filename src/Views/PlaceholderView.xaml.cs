/*
 * Shows a placeholder screen whose heading is set to the constructor's title.
 */
using System.Windows.Controls;

namespace evvoVik.Views
{
    public partial class PlaceholderView : UserControl
    {
        public PlaceholderView(string title)
        {
            InitializeComponent();
            TitleText.Text = title;
        }
    }
}
