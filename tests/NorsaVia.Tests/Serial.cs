using Xunit;

// The engine stand-in is one process-wide scene: tests that run the game take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
