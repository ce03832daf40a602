using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUI
{
    /// <summary>
    /// The title bar of a window without a frame: shows its title, moves it when dragged and closes it.
    /// </summary>
    public partial class MiniTitleBar : UserControl
    {
        public MiniTitleBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The title is read once at Loaded, when the control is inside its window. Later title
        /// changes are not shown.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.titleText.Text = Window.GetWindow(this).Title;
        }

        /// <summary>
        /// DragMove needs the left mouse button to be down, which this event guarantees.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window.GetWindow(this).DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}
