// Every test registers its fakes in the process-wide DIMgr, so test classes must not run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
