/*
 * Carries a fixed snapshot of a task's progress to event handlers: its state, a percentage, a
 * speed text and a total file size, all set by the constructor and exposed through read-only
 * properties. SubtitleTask raises it with 100, an empty speed and a size of 0.
 */
using System;

namespace Parser.Tasks
{
    public class ProgressChangedEventArgs : EventArgs
    {
        private ProgressState _progressState;
        private Double _percentage;
        private string _speed;
        private long _totalFileSize;

        public ProgressState ProgressState
        {
            get
            {
                return _progressState;
            }
        }

        public Double Percentage
        {
            get { return _percentage; }
        }
        public long TotalFileSize
        {
            get { return _totalFileSize; }
        }

        public string Speed
        {
            get { return _speed; }
        }

        public ProgressChangedEventArgs(ProgressState state, Double percentage, string speed, long totalFileSize)
        {
            _progressState = state;
            _percentage = percentage;
            _speed = speed;
            _totalFileSize = totalFileSize;
        }
    }
}
