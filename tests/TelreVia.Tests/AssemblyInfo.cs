using Xunit;

// The game keeps static state (the match commit event, the trap catalog, the engine's scenes), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
