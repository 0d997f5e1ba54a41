using Xunit;

namespace NorriLix.Desktop.Tests;

// Tests that set environment variables or run the SimConnect stand-in run one at a time.
[CollectionDefinition("Simulator", DisableParallelization = true)]
public sealed class SimulatorCollection;
