using Xunit;

// The suite keeps its state in statics (the platform's user-data folder, licence sessions, the
// account key registry), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
