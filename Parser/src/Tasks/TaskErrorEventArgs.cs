/*
 * Carries a task error to handlers: the error kind plus two counts, ErrorCount and GeneralCount,
 * fixed at construction. The one-argument constructor describes a single failure, with ErrorCount
 * 0 and GeneralCount 1.
 */
namespace Parser.Tasks
{
    public class TaskErrorEventArgs
    {
        private int _generalCount;
        private TaskErrors _error;
        private int _errorCount;

        public int GeneralCount
        {
            get { return _generalCount; }
        }
        

        public TaskErrors Error
        {
            get { return _error; }
        }

        
        public int ErrorCount
        {
            get { return _errorCount; }
        }
        
        public TaskErrorEventArgs(TaskErrors error, int errorCount, int generalCount)
        {
            _error = error;
            _errorCount = errorCount;
            _generalCount = generalCount;
        }
        public TaskErrorEventArgs(TaskErrors error)
        {
            _error = error;
            _errorCount = 0;
            _generalCount = 1;
        }
    }
}
