using Xunit;

// The engine stand-in, PlayerPrefs and the SDK stand-ins are process-wide, as in Unity: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
