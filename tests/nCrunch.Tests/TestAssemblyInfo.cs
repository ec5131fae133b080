using Xunit;

// The product's ServiceLocator, module extension table and settings are process-wide, so the tests run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
