/*
 * Counters for how many input lines a corpus build read, succeeded on, failed, ignored or skipped
 * before starting.
 */
namespace IxvoNo.Cli.Corpus
{
    public class CorpusCreationResult
    {
        public int LineCount { get; set; }
        public int SucceededLineCount { get; set; }
        public int FailedLineCount { get; set; }
        public int IgnoredLineCount { get; set; }
        public int LinesSkippedBeforeStarted { get; set; }
    }
}
