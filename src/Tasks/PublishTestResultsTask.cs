/*
 * Publishes local test results: loads the result files (or lists the formats and ends).
 * Publishing to the remote test run store is filled by the publish issue's second part.
 */
using SpecSync.Tasks.PublishTestResults;

namespace SpecSync.Tasks
{
    public class PublishTestResultsTask
    {
        private readonly LoadTestResultTask _loadTestResultTask;

        public PublishTestResultsTask(LoadTestResultTask loadTestResultTask)
        {
            _loadTestResultTask = loadTestResultTask;
        }

        public CommandResult Execute()
        {
            var testRuns = _loadTestResultTask.Execute();
            if (testRuns == null)
                return CommandResult.Success;
            throw new NotSupportedException("Not available yet.");
        }
    }
}
