using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubImagePreviewer.Tests;

/// <summary>
/// Drives MainForm as Program creates it, on paths that open no dialog.
/// </summary>
public class MainFormTests : IDisposable
{
    private const string Sub = "image \"art\\ui\\atlas.tga\"\nleft 8\ntop 4\nright 40\nbottom 28\n";
    private readonly TestFiles files = new();

    public void Dispose() => files.Dispose();

    [Theory]
    [InlineData("sub/art/ui/atlas.tga", "sub/icon.sub")]
    [InlineData("sub/atlas.tga", "sub/icon.sub")]
    [InlineData("art/ui/atlas.tga", "sub/deeper/icon.sub")]
    public void StartWithSub_ShowsAtlasAndCropsRegion(string texture, string sub)
    {
        files.Write(texture, TestFiles.Gradient(64, 32));
        using var form = Start(files.Write(sub, Sub));
        AssertGradient(Atlas(form).Image, 0, 0, 64, 32);
        AssertGradient(Preview(form).Image, 8, 4, 32, 24);
    }

    [Fact]
    public void DropSeveral_LoadsSubThenTextureAndIgnoresOthers()
    {
        files.Write("atlas.tga", TestFiles.Gradient(64, 32));
        using var form = Start(null);
        Drop(form, files.Write("icon.sub", Sub), files.Write("other.tga", TestFiles.Gradient(48, 32)), files.Write("notes.txt", "x"));
        AssertGradient(Atlas(form).Image, 0, 0, 48, 32);
        AssertGradient(Preview(form).Image, 8, 4, 32, 24);
    }

    [Fact]
    public void TexturesWithoutSub_AreEachPreviewedWhole()
    {
        using var form = Start(files.Write("small.tga", TestFiles.Gradient(16, 16)));
        AssertGradient(Preview(form).Image, 0, 0, 16, 16);
        Drop(form, files.Write("large.tga", TestFiles.Gradient(64, 32)));
        AssertGradient(Preview(form).Image, 0, 0, 64, 32);
    }

    [Fact]
    public void SharpPixels_SwitchesPreviewBetweenNearestAndBicubic()
    {
        using var form = Start(files.Write("atlas.tga", TestFiles.Gradient(64, 32)));
        var preview = Preview(form);
        var texels = new HashSet<int>(Enumerable.Range(0, 64 * 32).Select(i => TestFiles.Texel(i % 64, i / 64).ToArgb()));
        Assert.True(Rendered(preview).All(texels.Contains));
        All(form).OfType<CheckBox>().Single().Checked = false;
        Assert.False(Rendered(preview).All(texels.Contains));
    }

    private static MainForm Start(string? path)
    {
        var form = new MainForm(path);
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static void Drop(Form form, params string[] paths) =>
        typeof(Form).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DragEventArgs) }, null)!
            .Invoke(form, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// The atlas sits in the split's first panel, the preview in a panel of its own inside the second.
    /// </summary>
    private static PictureBox Atlas(Form form) => All(form).OfType<PictureBox>().Single(box => box.Parent is SplitterPanel);

    private static PictureBox Preview(Form form) => All(form).OfType<PictureBox>().Single(box => box.Parent is not SplitterPanel);

    private static void AssertGradient(Image? image, int left, int top, int width, int height)
    {
        var bitmap = Assert.IsAssignableFrom<Bitmap>(image);
        Assert.Equal(new Size(width, height), bitmap.Size);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                Assert.Equal(TestFiles.Texel(left + x, top + y).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
    }

    /// <summary>
    /// The colours the preview paints inside the zoomed image, two pixels in from its edges.
    /// </summary>
    private static IEnumerable<int> Rendered(PictureBox box)
    {
        using var bitmap = new Bitmap(box.Width, box.Height);
        box.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        var scale = Math.Min((double)box.Width / box.Image!.Width, (double)box.Height / box.Image.Height);
        var width = (int)(box.Image.Width * scale);
        var height = (int)(box.Image.Height * scale);
        var left = (box.Width - width) / 2;
        var top = (box.Height - height) / 2;
        return Enumerable.Range(top + 2, height - 4)
            .SelectMany(y => Enumerable.Range(left + 2, width - 4).Select(x => bitmap.GetPixel(x, y).ToArgb())).ToList();
    }
}
