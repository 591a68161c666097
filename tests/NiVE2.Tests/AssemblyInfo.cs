using Xunit;

// CacheManager.Manager is one per process; tests that change its setting must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
