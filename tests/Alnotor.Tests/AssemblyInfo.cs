using Xunit;

// The programs under test share process-wide state (environment variables, static folders), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
