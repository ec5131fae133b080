
/*
 * Turns a raw position out of count units into steps on the task's MaxProgress scale, calling
 * SetCurrentProgress only when the position enters a new stage.
 */
namespace nCrunch.Client.ProgressReporting
{
    public class FractionalProgressState
    {
        private decimal _stageSize;
        private decimal _lastReportedIndex;

        private ProgressTask _progressTask;

        public FractionalProgressState(long count, ProgressTask progressTask)
        {
            _progressTask = progressTask;

            // Example: count 1000 with MaxProgress 100 gives stages of 10, so positions 0 to 9
            // report 0 and position 10 reports 1; a count of 0 gives stages of 1.
            _stageSize = count / (decimal)progressTask.MaxProgress;

            if (_stageSize == 0.0m)
                _stageSize = 1.0m;

            // Starting one stage below zero makes the first call, at position 0, report 0.
            _lastReportedIndex = -_stageSize;
        }

        public void UpdateProgress(long currentPosition)
        {
            if (currentPosition < _lastReportedIndex + _stageSize)
                return;

            long newIndex = (long)(currentPosition / _stageSize);
            _lastReportedIndex = newIndex * _stageSize;
            _progressTask.SetCurrentProgress((int)newIndex, 1);
        }
    }
}
