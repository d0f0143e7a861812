/*
 * Shows a texture atlas on the left with one region highlighted, and that region cropped on the
 * right over a checkerboard, with the region read from a .sub text file. Loading goes from
 * ChooseSub, a drop or the startup path into LoadSub, which parses the file, stores the rectangle
 * in sourceRect and looks for the texture. LoadTexture then decodes the texture, replaces
 * sourceImage and crops the preview. sourceRect must be set before LoadTexture runs for the crop
 * to match; while it is empty, the whole texture is shown. Paint hooks set the interpolation
 * before each image is drawn and draw the highlight afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SubImagePreviewer;

internal sealed class MainForm : Form
{
    /// <summary>
    /// DrawAtlasOverlay repeats Zoom's centred, aspect-preserving fit to place the highlight on
    /// this pane.
    /// </summary>
    private readonly ScaledPictureBox atlas = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(29, 32, 38) };
    private readonly ScaledPictureBox preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
    private readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label details = new() { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(8), ForeColor = Color.Gainsboro };
    private readonly Panel previewBackground = new() { Dock = DockStyle.Fill };
    private readonly CheckBox nearest = new() { Text = "Sharp pixels (nearest)", Checked = true, AutoSize = true };
    /// <summary>
    /// Owned by the form and shown as the atlas image; LoadTexture disposes the old bitmap before
    /// storing a new one.
    /// </summary>
    private Bitmap? sourceImage;
    /// <summary>
    /// Region from the last parsed .sub; while it is empty (the default), LoadTexture previews the
    /// whole texture and no highlight is drawn.
    /// </summary>
    private Rectangle sourceRect;
    /// <summary>
    /// Last .sub path, used for the details caption and the export file name; null until a .sub
    /// file loads.
    /// </summary>
    private string? subPath;

    public MainForm(string? initialPath)
    {
        Text = "SUB Image Previewer";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(820, 520);
        Size = new Size(1180, 720);
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;

        var openSub = new Button { Text = "Open .sub", AutoSize = true };
        var openImage = new Button { Text = "Select DDS/TGA", AutoSize = true };
        var export = new Button { Text = "Export preview as PNG", AutoSize = true };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 7, 8, 4), WrapContents = false };
        toolbar.Controls.AddRange(new Control[] { openSub, openImage, export, nearest });

        var split = new SplitContainer { Dock = DockStyle.Fill };
        split.Panel1.Controls.Add(atlas);
        previewBackground.Controls.Add(preview);
        split.Panel2.Controls.Add(previewBackground);
        split.Panel2.Controls.Add(details);

        var footer = new StatusStrip();
        footer.Items.Add(status);
        var footerLink = new ToolStripStatusLabel("© 2026 Fabrikam Tools. All rights reserved. — fabrikam-tools.example")
        {
            IsLink = true,
            LinkColor = Color.FromArgb(70, 140, 230),
            ToolTipText = "https://fabrikam-tools.example"
        };
        footer.Items.Add(footerLink);
        footerLink.Click += (_, _) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://fabrikam-tools.example") { UseShellExecute = true }); }
            catch { }
        };
        Controls.Add(split);
        Controls.Add(footer);
        Controls.Add(toolbar);
        SetCheckerboard();

        openSub.Click += (_, _) => ChooseSub();
        openImage.Click += (_, _) => ChooseImage();
        export.Click += (_, _) => ExportPreview();
        // ApplyInterpolation reads the checkbox at paint time, so toggling it only needs a
        // repaint.
        nearest.CheckedChanged += (_, _) => { atlas.Invalidate(); preview.Invalidate(); };
        // PaintingImage fires before the PictureBox draws its image, so the chosen mode applies to
        // the image itself and not only to later drawing.
        atlas.PaintingImage += ApplyInterpolation;
        atlas.Paint += DrawAtlasOverlay;
        preview.PaintingImage += ApplyInterpolation;
        // The highlight's position depends on the client size, so a resize repaints the pane to
        // recompute it.
        atlas.Resize += (_, _) => atlas.Invalidate();
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;
        // Splitter limits are set once the form is shown and split has its real width. The clamp
        // keeps 735 in range: a 1160px split with a 4px splitter allows 400 to 906, so 735 is
        // kept.
        Shown += (_, _) =>
        {
            split.Panel1MinSize = 400;
            split.Panel2MinSize = 250;
            split.SplitterDistance = Math.Clamp(735, split.Panel1MinSize, split.Width - split.Panel2MinSize - split.SplitterWidth);
            // A command-line path is loaded the same way as a dropped file, chosen by its
            // extension.
            if (!string.IsNullOrWhiteSpace(initialPath) && File.Exists(initialPath))
                LoadDropped(initialPath);
        };
        status.Text = "Drop a .sub file here or click 'Open .sub'.";
    }

    private void ChooseSub()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Metin2 sub image (*.sub)|*.sub|All files (*.*)|*.*",
            Title = "Select a .sub file"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            LoadSub(dialog.FileName);
    }

    private void ChooseImage()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Textures (*.dds;*.tga)|*.dds;*.tga|All files (*.*)|*.*",
            Title = "Select the atlas texture"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            LoadTexture(dialog.FileName);
    }

    private void LoadSub(string path)
    {
        try
        {
            var sub = SubDefinition.Parse(File.ReadAllText(path));
            subPath = path;
            // FromLTRB treats right and bottom as exclusive edges, so left 10 and right 42 give a
            // width of 32.
            sourceRect = Rectangle.FromLTRB(sub.Left, sub.Top, sub.Right, sub.Bottom);
            if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
                throw new InvalidDataException("The coordinates describe an empty region.");

            var texturePath = ResolveTexturePath(path, sub.Image);
            // When no candidate exists, the file dialog opens so the user can pick the texture;
            // sourceRect stays set, so the chosen file is cropped to this region.
            if (texturePath is null)
            {
                details.Text = $"{Path.GetFileName(path)}\n{sourceRect.Width} × {sourceRect.Height}px  |  textura: {sub.Image}";
                status.Text = "The texture referenced by the .sub file was not found. Click 'Select DDS/TGA'.";
                ChooseImage();
                return;
            }
            LoadTexture(texturePath);
        }
        catch (Exception ex)
        {
            ShowError("Invalid .sub file", ex);
        }
    }

    private void LoadTexture(string path)
    {
        try
        {
            var image = TextureDecoder.Load(path);
            sourceImage?.Dispose();
            sourceImage = image;
            atlas.Image = sourceImage;
            // With no .sub region loaded, the region covers the whole texture, so the preview is
            // an uncropped copy.
            var region = sourceRect.Width <= 0 || sourceRect.Height <= 0 ? new Rectangle(0, 0, image.Width, image.Height) : sourceRect;
            // The new atlas is already displayed at this point, so if the bounds check fails the
            // previous crop stays in the preview pane.
            if (region.Left < 0 || region.Top < 0 || region.Right > image.Width || region.Bottom > image.Height)
                throw new InvalidDataException($"The SUB region {region} exceeds the {image.Width}×{image.Height} texture bounds.");

            // The crop is its own 32bpp premultiplied-alpha bitmap, so it stays valid after
            // sourceImage is disposed on the next load.
            var crop = image.Clone(region, PixelFormat.Format32bppPArgb);
            // The old crop is disposed only after the control holds the new one, so a disposed
            // bitmap is never drawn.
            var previous = preview.Image;
            preview.Image = crop;
            previous?.Dispose();
            atlas.Invalidate();
            details.Text = $"{Path.GetFileName(subPath ?? path)}\nPreview: {region.Width} × {region.Height}px  |  Atlas: {image.Width} × {image.Height}px";
            status.Text = $"Texture: {path}    Region: left {region.Left}, top {region.Top}, right {region.Right}, bottom {region.Bottom}";
        }
        catch (Exception ex)
        {
            ShowError("Unable to read texture", ex);
        }
    }

    private static string? ResolveTexturePath(string subFile, string imageValue)
    {
        var directory = Path.GetDirectoryName(subFile)!;
        var relative = imageValue.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var names = new[] { Path.Combine(directory, relative), Path.Combine(directory, Path.GetFileName(relative)) };
        var current = new DirectoryInfo(directory);
        for (var depth = 0; depth < 5 && current is not null; depth++, current = current.Parent)
            names = names.Append(Path.Combine(current.FullName, relative)).ToArray();
        return names.FirstOrDefault(File.Exists);
    }

    private void ExportPreview()
    {
        if (preview.Image is null)
        {
            MessageBox.Show(this, "Load a SUB file and a texture first.", "Nothing to export");
            return;
        }
        using var save = new SaveFileDialog { Filter = "Imagine PNG (*.png)|*.png", FileName = Path.GetFileNameWithoutExtension(subPath ?? "preview") + ".png" };
        if (save.ShowDialog(this) == DialogResult.OK)
        {
            // Saves the cropped bitmap at its own pixel size, whatever the zoom level or
            // interpolation setting.
            preview.Image.Save(save.FileName, ImageFormat.Png);
            status.Text = "Preview exported: " + save.FileName;
        }
    }

    private void DrawAtlasOverlay(object? sender, PaintEventArgs e)
    {
        // Paint comes after the image is drawn, so the highlight is drawn on top of the scaled
        // image.
        if (sourceImage is null || sourceRect.Width <= 0) return;
        // Uses one scale that fits both axes, then centres the image with letterbox offsets. A
        // 512×256 atlas in a 700×500 client gives scale min(1.367, 1.953) = 1.367, offsetX 0 and
        // offsetY (500 − 350) / 2 = 75.
        var scale = Math.Min((double)atlas.ClientSize.Width / sourceImage.Width, (double)atlas.ClientSize.Height / sourceImage.Height);
        var offsetX = (atlas.ClientSize.Width - sourceImage.Width * scale) / 2.0;
        var offsetY = (atlas.ClientSize.Height - sourceImage.Height * scale) / 2.0;
        // Region coordinates use the same scale and offsets, so the highlight follows the image at
        // any window size.
        var area = new RectangleF((float)(offsetX + sourceRect.X * scale), (float)(offsetY + sourceRect.Y * scale),
            (float)(sourceRect.Width * scale), (float)(sourceRect.Height * scale));
        using var fill = new SolidBrush(Color.FromArgb(35, 255, 210, 55));
        using var pen = new Pen(Color.FromArgb(255, 255, 190, 30), 2);
        e.Graphics.FillRectangle(fill, area);
        e.Graphics.DrawRectangle(pen, area.X, area.Y, area.Width, area.Height);
    }

    private void ApplyInterpolation(object? sender, PaintEventArgs e)
    {
        e.Graphics.InterpolationMode = nearest.Checked ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // Each mode is paired with a matching pixel offset setting, switched by the same checkbox.
        e.Graphics.PixelOffsetMode = nearest.Checked ? System.Drawing.Drawing2D.PixelOffsetMode.Half : System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
    }

    private void SetCheckerboard()
    {
        // A 24×24 tile of four 12px squares with the two dark ones on the diagonal, tiled behind
        // the transparent preview so alpha is visible.
        var board = new Bitmap(24, 24);
        using (var graphics = Graphics.FromImage(board))
        {
            graphics.Clear(Color.FromArgb(70, 73, 80));
            using var dark = new SolidBrush(Color.FromArgb(48, 51, 58));
            graphics.FillRectangle(dark, 0, 0, 12, 12);
            graphics.FillRectangle(dark, 12, 12, 12, 12);
            previewBackground.BackgroundImage = board;
            previewBackground.BackgroundImageLayout = ImageLayout.Tile;
        }
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only file drops are accepted; any other data keeps the default no-drop effect.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            e.Effect = DragDropEffects.Copy;
    }

    private void OnDragDrop(object? sender, DragEventArgs e)
    {
        // Files load in drop order, so a texture that follows a .sub is cropped to that .sub's
        // region.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
            foreach (var path in paths)
                LoadDropped(path);
    }

    private void LoadDropped(string path)
    {
        // Extensions are compared ignoring case; files of any other type are ignored without a
        // message.
        if (Path.GetExtension(path).Equals(".sub", StringComparison.OrdinalIgnoreCase))
            LoadSub(path);
        else if (new[] { ".dds", ".tga" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            LoadTexture(path);
    }

    private void ShowError(string title, Exception ex)
    {
        status.Text = ex.Message;
        MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// PictureBox draws its Image before it raises Paint, so PaintingImage is raised first for the
    /// interpolation rule to reach the image itself.
    /// </summary>
    private sealed class ScaledPictureBox : PictureBox
    {
        public event PaintEventHandler? PaintingImage;

        protected override void OnPaint(PaintEventArgs pe)
        {
            PaintingImage?.Invoke(this, pe);
            base.OnPaint(pe);
        }
    }
}
