// The libraries keep static state (the shared connection, the attribute map, the alias map).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
