using System;

namespace Parser.Tasks
{
    public class ProgressChangedEventArgs : EventArgs
    {
        private ProgressState _progressState;
        private Double _percantage;
        private string _speed;
        private long _totalFileSize;

        public ProgressState ProgressState
        {
            get
            {
                return _progressState;
            }
        }

        public Double Percantage
        {
            get { return _percantage; }
        }
        public long TotalFileSize
        {
            get { return _totalFileSize; }
        }

        public string Speed
        {
            get { return _speed; }
        }

        public ProgressChangedEventArgs(ProgressState state, Double percantage, string speed, long totalFileSize)
        {
            _progressState = state;
            _percantage = percantage;
            _speed = speed;
            _totalFileSize = totalFileSize;
        }
    }
}
