using Xunit;

// All tests share one HOME (the repository folder and the session files), so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
