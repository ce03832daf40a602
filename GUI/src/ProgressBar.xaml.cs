/*
 * Wraps a progress bar element named pb, keeping the last progress value and a state that picks
 * the bar's foreground colour. SetProgress and SetProgressState both go through SetState. SetState
 * recolours the bar only when the state differs from the stored one. It then copies the stored
 * progress to the bar whenever that value is usable. Resizing calls SetState again with the
 * unchanged state, so only the value is written again.
 */
using System.Windows;
using System.Windows.Controls;
using Parser.Tasks;
using System.Windows.Media;

namespace GUI
{
    /// <summary>
    /// Interaction logic for ProgressBar.xaml
    /// </summary>
    public partial class ProgressBar : UserControl
    {
        #region Variables

        /// <summary>
        /// Last value given to SetProgress; Value returns it even when SetState did not copy it to
        /// the bar.
        /// </summary>
        private double progress;
        /// <summary>
        /// Starts as None, so a first call with None does not recolour and the bar keeps its XAML
        /// foreground until another state arrives.
        /// </summary>
        private ProgressState currentState = ProgressState.None;

        #endregion

        #region Constructor

        public ProgressBar()
        {				
            InitializeComponent();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Set the progress bar value
        /// </summary>
        /// <param name="prog"></param>
        /// <param name="state"></param>
        public void SetProgress(double prog, ProgressState state)
        {
            progress = prog;
            SetState(state);
        }

        public void SetProgressState(ProgressState state)
        {
            SetState(state);
        }

        public double Value
        {
            get { return progress; }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Set the progress bar to a specifiec state
        /// </summary>
        /// <param name="state"></param>
        private void SetState(ProgressState state)
        {
            //Check if state has changed
            if(state != currentState)
            {    
                currentState = state;
                //Set the new state's style
                if (currentState == ProgressState.Processing)
                {
                    pb.Foreground = new SolidColorBrush(Color.FromRgb(1, 211, 40));
                }
                else if(currentState == ProgressState.Converting)
                {

                    pb.Foreground = new SolidColorBrush(Color.FromRgb(61, 218, 255));
                }
                else if(currentState == ProgressState.Starting || currentState == ProgressState.None)
                {
                    
                    // Starting and None share the grey colour; a state not listed in these
                    // branches keeps whatever colour was set before.
                    pb.Foreground = new SolidColorBrush(Color.FromRgb(153,157,168));
                }
            }
            

            // Values of -1 or below and infinities leave the bar at its previous value; NaN fails
            // the comparison and is skipped as well.
            if (progress > -1 && !double.IsInfinity(progress))
            {
                pb.Value = progress;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The state is unchanged here, so only the value write in SetState has any effect.
            SetState(currentState);
        }
        #endregion
    }
}
