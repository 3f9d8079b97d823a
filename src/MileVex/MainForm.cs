using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dark.Net;

namespace MileVex;
/// <summary>
/// The main window: the input files, the output settings and the button that converts them.
/// </summary>
public class MainForm : Form
{
    private ListBox fileListBox;
    private ComboBox formatComboBox;
    private NumericUpDown qualityNumericUpDown;
    private CheckBox transparencyCheckBox;
    private CheckableGroupBox targetSizeGroupBox;
    private NumericUpDown targetSizeNumericUpDown;
    private TextBox outputFolderTextBox;
    private Label statusLabel;
    private int hoveredIndex = ListBox.NoMatches;

    public MainForm()
    {
        Text = "画像変換";
        ClientSize = new Size(520, 400);
        this.Font = SystemFonts.MessageBoxFont;

        // 入力ファイル
        fileListBox = new ListBox { Name = "fileListBox", Location = new Point(10, 10), Size = new Size(400, 150), HorizontalScrollbar = true };
        fileListBox.MouseMove += FileListBox_MouseMove;
        fileListBox.MouseLeave += (sender, e) => HideHoverPreview();
        this.Controls.Add(fileListBox);

        var addButton = new Button { Name = "addButton", Text = "追加...", Location = new Point(420, 10), Size = new Size(90, 28) };
        addButton.Click += AddButton_Click;
        this.Controls.Add(addButton);

        // 出力形式と品質
        this.Controls.Add(new Label { Name = "formatLabel", Text = "出力形式:", Location = new Point(10, 175), AutoSize = true });
        formatComboBox = new ComboBox { Name = "formatComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 172), Width = 160 };
        formatComboBox.Items.AddRange(new object[] { "元の形式", "PNG", "JPEG", "WebP (Lossless)", "WebP (Lossy)", "HEIC (Lossless)", "HEIC (Lossy)" });
        formatComboBox.SelectedIndex = 0;
        this.Controls.Add(formatComboBox);

        this.Controls.Add(new Label { Name = "qualityLabel", Text = "品質 (0=既定):", Location = new Point(280, 175), AutoSize = true });
        qualityNumericUpDown = new NumericUpDown { Name = "qualityNumericUpDown", Minimum = 0, Maximum = 100, Value = 0, Location = new Point(400, 172), Width = 60 };
        this.Controls.Add(qualityNumericUpDown);

        transparencyCheckBox = new CheckBox { Name = "transparencyCheckBox", Text = "透明度を維持", Checked = true, Location = new Point(10, 205), AutoSize = true };
        this.Controls.Add(transparencyCheckBox);

        // 目標サイズ (チェック時のみ有効)
        targetSizeGroupBox = new CheckableGroupBox { Name = "targetSizeGroupBox", Text = "目標サイズで縮小", Location = new Point(10, 235), Size = new Size(250, 60) };
        targetSizeNumericUpDown = new NumericUpDown { Name = "targetSizeNumericUpDown", Minimum = 1, Maximum = 1000000, Value = 500, Location = new Point(10, 25), Width = 100, Enabled = false };
        targetSizeGroupBox.Controls.Add(targetSizeNumericUpDown);
        targetSizeGroupBox.Controls.Add(new Label { Name = "targetSizeLabel", Text = "KB", Location = new Point(115, 28), AutoSize = true, Enabled = false });
        this.Controls.Add(targetSizeGroupBox);

        // 出力フォルダ
        this.Controls.Add(new Label { Name = "outputFolderLabel", Text = "出力フォルダ:", Location = new Point(10, 310), AutoSize = true });
        outputFolderTextBox = new TextBox { Name = "outputFolderTextBox", Location = new Point(110, 307), Width = 300 };
        this.Controls.Add(outputFolderTextBox);

        var convertButton = new Button { Name = "convertButton", Text = "変換", Location = new Point(420, 305), Size = new Size(90, 28) };
        convertButton.Click += ConvertButton_Click;
        this.Controls.Add(convertButton);

        statusLabel = new Label { Name = "statusLabel", Location = new Point(10, 345), AutoSize = true };
        this.Controls.Add(statusLabel);

        FormClosed += (sender, e) => ImageProcessing.CleanupPreview();
        ImageProcessing.InitializePreview(this);

        // テーマの設定
        DarkNet.Instance.SetWindowThemeForms(this, Theme.Auto);
        DarkModeUtility.ApplyDarkMode(this, DarkNet.Instance.EffectiveCurrentProcessThemeIsDark);
    }

    private void AddButton_Click(object sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "画像ファイル|*.png;*.jpg;*.jpeg;*.webp;*.heic|すべてのファイル|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            fileListBox.Items.AddRange(dialog.FileNames);
    }

    private void FileListBox_MouseMove(object sender, MouseEventArgs e)
    {
        int index = fileListBox.IndexFromPoint(e.Location);
        if (index == ListBox.NoMatches)
            HideHoverPreview();
        else if (index != hoveredIndex)
        {
            hoveredIndex = index;
            ImageProcessing.ShowPreview((string)fileListBox.Items[index], Cursor.Position);
        }
    }

    private void HideHoverPreview()
    {
        hoveredIndex = ListBox.NoMatches;
        ImageProcessing.HidePreview();
    }

    private void ConvertButton_Click(object sender, EventArgs e)
    {
        string outputFolder = outputFolderTextBox.Text.Trim();
        if (outputFolder.Length == 0)
        {
            statusLabel.Text = "出力フォルダを指定してください";
            return;
        }
        Directory.CreateDirectory(outputFolder);

        string fileType = formatComboBox.Text;
        int converted = 0;
        var failures = new List<string>();
        foreach (string path in fileListBox.Items)
        {
            try
            {
                using var image = new ImageProcessing(path, transparencyCheckBox.Checked);
                var format = image.GetImageFormat(fileType);
                uint quality = (uint)qualityNumericUpDown.Value;
                if (targetSizeGroupBox.Checked)
                {
                    double ratio = image.CalculateResizeRatio((int)targetSizeNumericUpDown.Value, format);
                    image.Resize((int)(image.Width * ratio), (int)(image.Height * ratio));
                    quality = 0;  // 縮小率はこの品質で測ったもの
                }

                string outputPath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(path) + image.GetOutputExtension(fileType));
                using var output = File.Create(outputPath);
                image.Save(output, format, quality);
                converted++;
            }
            catch (Exception ex)
            {
                failures.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }

        statusLabel.Text = $"{converted} 件変換しました" + (failures.Count > 0 ? "\n失敗: " + string.Join("\n失敗: ", failures) : "");
    }
}
