using Xunit;

// The stand-ins listen on fixed ports: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
