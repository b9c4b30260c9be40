// The tests share Mono's thread pool, sockets and one display; run one at a time so that a test's
// socket callbacks are never starved by another's blocking waits.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
