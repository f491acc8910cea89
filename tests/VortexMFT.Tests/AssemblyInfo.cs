using Xunit;

// The image backs one process-wide drive letter, and DatabaseManager writes MFTPlusDB.db beside
// the test assembly: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
