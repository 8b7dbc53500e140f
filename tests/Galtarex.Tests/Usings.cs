global using Xunit;

// Windowed tests share the X display's input and the engine's statics: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
