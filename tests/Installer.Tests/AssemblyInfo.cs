using Xunit;

// The end-to-end tests start many processes; Mono's test host is steadier running them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
