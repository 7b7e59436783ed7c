using Xunit;

// The licence, option and connection handlers are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
