using Xunit;

public class SetupCompatTests {
    [Fact] public void Placeholder() { Assert.True(true); }
}
