/*
 * Checks that Program.CsvAdd and Program.TsvAdd put the separator between the accumulator and the
 * new item, but give the item alone when the accumulator is null or empty.
 */
using EdgeDriverSample;
using Xunit;

public class SeparatorTests
{
    [Fact]
    public void CsvAddAndTsvAddSkipTheSeparatorOnlyForAnEmptyAccumulator()
    {
        Assert.Equal("b", Program.CsvAdd("", "b"));
        Assert.Equal("b", Program.CsvAdd(null, "b"));
        Assert.Equal("a,b", Program.CsvAdd("a", "b"));
        Assert.Equal("b", Program.TsvAdd("", "b", "\t"));
        Assert.Equal("b", Program.TsvAdd(null, "b", "\t"));
        Assert.Equal("a\tb", Program.TsvAdd("a", "b", "\t"));
    }
}
