/*
 * Avalonia user control whose layout comes entirely from its AXAML markup.
 */
using Avalonia.Controls;

namespace ValnoZo.Views
{
    public partial class PlayView : UserControl
    {
        public PlayView()
        {
            // Loads the markup-defined controls; must run before any are accessed.
            InitializeComponent();
        }
    }
}
