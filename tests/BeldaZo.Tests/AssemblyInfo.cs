// The tests share the process's console, environment and in-process app, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
