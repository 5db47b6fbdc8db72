using Xunit;

// Tests share the working directory, the Settings folder and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
