/*
 * Borderless popup that shows an info label above a thumbnail and sizes itself around both.
 * ShowPreview disposes the previous image and swaps in the new one. It then lays out the two
 * controls, resizes the window and places it near the given point while keeping it inside the
 * screen. ApplyTheme runs the shared dark-mode pass and then overrides the background colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Dark.Net;

namespace MileVex;
public class ImagePreviewForm : Form
{
    private const int ContentPadding = 10;
    private Label infoLabel;
    private PictureBox previewBox;
    public ImagePreviewForm(Form owner)
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        this.Font = SystemFonts.MessageBoxFont;
        Owner = owner;

        // ラベルの設定
        infoLabel = new Label
        {
            AutoSize = true,
            Location = new Point(ContentPadding, ContentPadding),
            BackColor = SystemColors.Info
        };
        this.Controls.Add(infoLabel);

        // プレビュー画像の設定
        previewBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        this.Controls.Add(previewBox);
    }

    public void ApplyTheme(bool isDark)
    {
        // DarkModeUtility を使用してテーマを適用
        DarkModeUtility.ApplyDarkMode(this, isDark);

        // 背景色を明示的に設定
        if (isDark)
        {
            // Set after DarkModeUtility so these backgrounds override the colors it just assigned;
            // the label matches the form so the two blend.
            BackColor = Color.FromArgb(60, 60, 0);
            infoLabel.BackColor = BackColor;
        }
        else
        {
            BackColor = SystemColors.Info;
            infoLabel.BackColor = BackColor;
        }
    }

    /// <summary>
    /// Showing the popup does not take focus away from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    public void ShowPreview(string text, Image previewImage, Point location)
    {
        infoLabel.Text = text;
        previewBox.Image?.Dispose();
        previewBox.Image = previewImage;

        // プレビュー画像のサイズを適切に設定
        previewBox.Size = new Size(previewImage.Width, previewImage.Height);
        // The image sits one padding below the label. The window width adds padding on both sides
        // and the height adds it above, between and below, so a 180x60 label and a 300x200 image
        // give a 320x290 window.
        previewBox.Location = new Point(ContentPadding, infoLabel.Bottom + ContentPadding);

        // フォームのサイズを画像とラベルに合わせて調整
        this.Size = new Size(
            Math.Max(infoLabel.Width, previewBox.Width) + (ContentPadding * 2),
            infoLabel.Height + previewBox.Height + (ContentPadding * 3)
        );

        // フォームの位置を画面内に収まるように調整
        this.Location = AdjustLocationToScreen(location);

        if (!this.Visible)
            this.Show();
    }

    private Point AdjustLocationToScreen(Point desiredLocation)
    {
        // The popup goes 20px right of and below the point. If it would cross the working area's
        // right or bottom edge, it flips to the other side with a 10px gap, e.g. point x 1800,
        // width 320 and screen right 1920 give 1820 + 320 > 1920, so x = 1470.
        Point adjustedLocation = new Point(desiredLocation.X + 20, desiredLocation.Y + 20);
        Rectangle screen = Screen.FromPoint(adjustedLocation).WorkingArea;

        if (adjustedLocation.X + this.Width > screen.Right)
            adjustedLocation.X = desiredLocation.X - this.Width - ContentPadding;

        if (adjustedLocation.Y + this.Height > screen.Bottom)
            adjustedLocation.Y = desiredLocation.Y - this.Height - ContentPadding;

        return adjustedLocation;
    }

    protected override void Dispose(bool disposing)
    {
        // The PictureBox does not dispose its image, so the last preview is released here.
        if (disposing)
            previewBox.Image?.Dispose();
        base.Dispose(disposing);
    }

    // CS_DROPSHADOW スタイルを設定
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }
}
