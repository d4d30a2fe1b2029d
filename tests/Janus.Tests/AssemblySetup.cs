using Xunit;

// The library keeps process-wide state (debug settings, the CWS hub, timers): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
