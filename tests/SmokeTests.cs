using Xunit;
public class SmokeTests
{
    [Fact]
    public void EditorPart()
    {
        BrideRel.ZALRERA part = new BrideRel.ZALRERA();
        part.ID = "p1";
        var parts = part.CreateEditorParts();
        Assert.Equal("p1_editorPart", parts[0].ID);
    }
}
