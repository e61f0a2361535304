using Xunit;

// The service folders keep process-wide state (NodeManager.Instance, the polling manager, the
// connection manager): tests that start a service host must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
