using ObvaVia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvaVia.Tests;

public class FlowTests
{
    [Fact]
    public void Placeholder() => Assert.Equal(PrimaryAction.Play, LauncherFlow.Decide(new FlowInputs(false, false, true, 1, 1, false, false)));
}
