using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ImageMagick;
using Microsoft.Win32;
using MileVex;
using Xunit;

public class FormTests : IClassFixture<TestImages>
{
    private readonly TestImages images;

    public FormTests(TestImages images) => this.images = images;

    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    private static MainForm ShownMainForm(string outputFolder, string format, params string[] files)
    {
        var form = new MainForm();
        form.Show();
        Find<ListBox>(form, "fileListBox").Items.AddRange(files);
        Find<ComboBox>(form, "formatComboBox").SelectedItem = format;
        Find<TextBox>(form, "outputFolderTextBox").Text = outputFolder;
        return form;
    }

    private static string Convert(MainForm form)
    {
        Find<Button>(form, "convertButton").PerformClick();
        return Find<Label>(form, "statusLabel").Text;
    }

    private static ImagePreviewForm VisiblePreview() => Application.OpenForms.OfType<ImagePreviewForm>().SingleOrDefault(f => f.Visible);

    [Fact]
    public void ConvertsEachListedFileToTheChosenFormat()
    {
        string output = Path.Combine(images.Folder, "webp");
        using var form = ShownMainForm(output, "WebP (Lossy)", images.Noisy("a.png", 30, 20), images.Noisy("b.jpg", 30, 20));

        Assert.StartsWith("2 ", Convert(form));
        foreach (string name in new[] { "a.webp", "b.webp" })
        {
            using var read = new MagickImage(Path.Combine(output, name));
            Assert.Equal(MagickFormat.WebP, read.Format);
        }
    }

    [Fact]
    public void TargetSizeShrinksTheFileToFit()
    {
        string source = images.Noisy("big.png", 200, 200);
        string output = Path.Combine(images.Folder, "small");
        using var form = ShownMainForm(output, "元の形式", source);
        Find<CheckableGroupBox>(form, "targetSizeGroupBox").Checked = true;
        Find<NumericUpDown>(form, "targetSizeNumericUpDown").Value = 20;

        Convert(form);
        string result = Path.Combine(output, "big.png");
        Assert.True(new FileInfo(result).Length <= 20 * 1024);
        using var read = new MagickImage(result);
        Assert.True(read.Width < 200 && read.Height < 200);
    }

    [Fact]
    public void FailuresAreReportedAndTheOtherFilesStillConvert()
    {
        string gif = Path.Combine(images.Folder, "anim.gif");
        using (var image = new MagickImage(MagickColors.Red, 4, 4))
            image.Write(gif, MagickFormat.Gif);
        string jpeg = images.Noisy("photo.jpg", 30, 20);
        using var form = ShownMainForm("", "元の形式", gif, jpeg);

        Assert.Equal("出力フォルダを指定してください", Convert(form));
        Assert.Empty(Directory.GetFiles(Directory.GetCurrentDirectory(), "photo.*"));

        string output = Path.Combine(images.Folder, "kept");
        Find<TextBox>(form, "outputFolderTextBox").Text = output;
        string status = Convert(form);
        Assert.StartsWith("1 ", status);
        Assert.Contains("anim.gif: 未対応のフォーマット", status);
        using var read = new MagickImage(Path.Combine(output, "photo.jpg"));
        Assert.Equal(MagickFormat.Jpeg, read.Format);
    }

    [Fact]
    public void TargetSizeBoxEnablesWhatItHolds()
    {
        using var form = new MainForm();
        var box = Find<CheckableGroupBox>(form, "targetSizeGroupBox");
        var kilobytes = Find<NumericUpDown>(form, "targetSizeNumericUpDown");
        Assert.False(kilobytes.Enabled);
        int raised = 0;
        box.CheckedChanged += (sender, e) => raised++;
        box.Checked = true;
        Assert.True(kilobytes.Enabled);
        Assert.Equal(1, raised);
        box.Checked = false;
        Assert.False(kilobytes.Enabled);
    }

    [Fact]
    public void PreviewShowsTheFileDetailsAndHides()
    {
        string empty = Path.Combine(images.Folder, "empty.png");
        File.WriteAllBytes(empty, new byte[0]);
        string path = images.Noisy("shown.png", 120, 80);

        ImageProcessing.ShowPreview(empty, Point.Empty);
        Assert.Null(VisiblePreview());

        ImageProcessing.ShowPreview(path, new Point(100, 100));
        var preview = VisiblePreview();
        string size = ImageProcessing.FormatFileSize(new FileInfo(path).Length);
        Assert.Equal($"shown.png\n形式: PNG\nサイズ: {size}\n寸法: 120 x 80", preview.Controls.OfType<Label>().Single().Text);

        ImageProcessing.HidePreview();
        Assert.False(preview.Visible);
    }

    [Fact]
    public void WindowsFollowTheDesktopAppTheme()
    {
        string path = images.Noisy("themed.png", 30, 20);
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        object before = key.GetValue("AppsUseLightTheme");
        try
        {
            key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
            using var form = new MainForm();
            var textBox = Find<TextBox>(form, "outputFolderTextBox");
            Assert.Equal(Color.FromArgb(32, 32, 32), form.BackColor);
            Assert.Equal(Color.FromArgb(30, 30, 30), textBox.BackColor);
            ImageProcessing.ShowPreview(path, Point.Empty);
            Assert.Equal(Color.FromArgb(60, 60, 0), VisiblePreview().BackColor);

            key.SetValue("AppsUseLightTheme", 1, RegistryValueKind.DWord);
            ImageProcessing.ShowPreview(path, Point.Empty);
            Assert.Equal(SystemColors.Info, VisiblePreview().BackColor);
            DarkModeUtility.ApplyDarkMode(form, false);
            Assert.Equal(SystemColors.Control, form.BackColor);
            Assert.Equal(SystemColors.Window, textBox.BackColor);
        }
        finally
        {
            if (before == null)
                key.DeleteValue("AppsUseLightTheme", false);
            else
                key.SetValue("AppsUseLightTheme", before);
            ImageProcessing.HidePreview();
        }
    }
}
