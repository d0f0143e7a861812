using Xunit;

namespace SubImagePreviewer.Tests;

public class SubDefinitionTests
{
    [Fact]
    public void Parse_ReadsFieldsInAnyOrderAndCase()
    {
        var sub = SubDefinition.Parse("title subImage\nBOTTOM 28\n  Left -8\ntop 4\nImage \"d:\\ui\\atlas.dds\"\nright 40\n");
        Assert.Equal(new SubDefinition("d:\\ui\\atlas.dds", -8, 4, 40, 28), sub);
    }

    [Fact]
    public void Parse_RejectsMissingFieldAndNumberBeyondInt()
    {
        const string fields = "image \"atlas.tga\"\nleft 0\ntop 0\nright 4\n";
        Assert.Throws<InvalidDataException>(() => SubDefinition.Parse(fields));
        Assert.Throws<OverflowException>(() => SubDefinition.Parse(fields + "bottom 2147483648\n"));
    }
}
