/*
 * Recolors a control tree for a dark or light theme. ApplyDarkMode picks one color routine by the
 * first type test that matches, then recurses into every child, so a whole form is themed by one
 * call on its root. Dark mode uses the fixed palette below. Light mode assigns SystemColors values
 * rather than restoring whatever colors the controls had before.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MileVex;
public static class DarkModeUtility
{
    // ダークモードの色定義
    private static readonly Color DarkBackColor = Color.FromArgb(32, 32, 32);
    private static readonly Color DarkForeColor = Color.FromArgb(240, 240, 240);
    /// <summary>
    /// Controls sit on a lighter shade than the form background and buttons on a lighter one still,
    /// while text boxes go slightly darker than the form.
    /// </summary>
    private static readonly Color DarkControlBackColor = Color.FromArgb(45, 45, 45);
    private static readonly Color DarkControlForeColor = Color.FromArgb(240, 240, 240);
    private static readonly Color DarkButtonBackColor = Color.FromArgb(60, 60, 60);
    private static readonly Color DarkTextBoxBackColor = Color.FromArgb(30, 30, 30);

    /// <summary>
    /// Null is ignored. Only the first matching branch runs, so a subclass such as a
    /// GroupBox-derived control gets group box colors. Controls with no branch of their own, such
    /// as CheckBox, RadioButton or PictureBox, fall through to the default colors and lose any
    /// background they set themselves.
    /// </summary>
    public static void ApplyDarkMode(Control control, bool isDarkMode)
    {
        if (control == null)
            return;

        // フォームの場合
        if (control is Form form)
        {
            ApplyFormColors(form, isDarkMode);
        }
        // ボタンの場合
        else if (control is Button button)
        {
            ApplyButtonColors(button, isDarkMode);
        }
        // テキストボックスの場合
        else if (control is TextBox textBox)
        {
            ApplyTextBoxColors(textBox, isDarkMode);
        }
        // DataGridViewの場合
        else if (control is DataGridView gridView)
        {
            ApplyDataGridViewColors(gridView, isDarkMode);
        }
        // コンボボックスの場合
        else if (control is ComboBox comboBox)
        {
            ApplyComboBoxColors(comboBox, isDarkMode);
        }
        // ラベルの場合
        else if (control is Label label)
        {
            ApplyLabelColors(label, isDarkMode);
        }
        // パネルの場合
        else if (control is Panel panel)
        {
            ApplyPanelColors(panel, isDarkMode);
        }
        // GroupBoxの場合
        else if (control is GroupBox groupBox)
        {
            ApplyGroupBoxColors(groupBox, isDarkMode);
        }
        // ListViewの場合
        else if (control is ListView listView)
        {
            ApplyListViewColors(listView, isDarkMode);
        }
        // その他のコントロール
        else
        {
            ApplyDefaultControlColors(control, isDarkMode);
        }

        // 子コントロールにも再帰的に適用
        foreach (Control childControl in control.Controls)
        {
            ApplyDarkMode(childControl, isDarkMode);
        }
    }

    private static void ApplyFormColors(Form form, bool isDarkMode)
    {
        if (isDarkMode)
        {
            form.BackColor = DarkBackColor;
            form.ForeColor = DarkForeColor;
        }
        else
        {
            form.BackColor = SystemColors.Control;
            form.ForeColor = SystemColors.ControlText;
        }
    }

    private static void ApplyButtonColors(Button button, bool isDarkMode)
    {
        if (isDarkMode)
        {
            button.BackColor = DarkButtonBackColor;
            button.ForeColor = DarkControlForeColor;
            // FlatAppearance.BorderColor only takes effect with the flat style; light mode
            // switches back to Standard.
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
        }
        else
        {
            button.BackColor = SystemColors.Control;
            button.ForeColor = SystemColors.ControlText;
            button.FlatStyle = FlatStyle.Standard;
            // Set after BackColor so the button ends up drawn with its visual-style background
            // again.
            button.UseVisualStyleBackColor = true;
        }
    }

    private static void ApplyTextBoxColors(TextBox textBox, bool isDarkMode)
    {
        if (isDarkMode)
        {
            textBox.BackColor = DarkTextBoxBackColor;
            textBox.ForeColor = DarkControlForeColor;
        }
        else
        {
            textBox.BackColor = SystemColors.Window;
            textBox.ForeColor = SystemColors.WindowText;
        }
    }

    private static void ApplyDataGridViewColors(DataGridView gridView, bool isDarkMode)
    {
        if (isDarkMode)
        {
            gridView.BackgroundColor = DarkControlBackColor;
            gridView.ForeColor = DarkControlForeColor;
            gridView.GridColor = Color.FromArgb(70, 70, 70);
            gridView.DefaultCellStyle.BackColor = DarkControlBackColor;
            gridView.DefaultCellStyle.ForeColor = DarkControlForeColor;
            // Only the selection background changes; the selection text color is left as it was.
            gridView.DefaultCellStyle.SelectionBackColor = Color.FromArgb(60, 60, 100);
            gridView.ColumnHeadersDefaultCellStyle.BackColor = DarkButtonBackColor;
            gridView.ColumnHeadersDefaultCellStyle.ForeColor = DarkControlForeColor;
            // The header cell colors set above only show with header visual styles turned off;
            // light mode turns them back on.
            gridView.EnableHeadersVisualStyles = false;
        }
        else
        {
            gridView.BackgroundColor = SystemColors.Window;
            gridView.ForeColor = SystemColors.ControlText;
            gridView.GridColor = SystemColors.Control;
            gridView.DefaultCellStyle.BackColor = SystemColors.Window;
            gridView.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridView.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            gridView.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
            gridView.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
            gridView.EnableHeadersVisualStyles = true;
        }
    }

    private static void ApplyComboBoxColors(ComboBox comboBox, bool isDarkMode)
    {
        if (isDarkMode)
        {
            comboBox.BackColor = DarkControlBackColor;
            comboBox.ForeColor = DarkControlForeColor;
        }
        else
        {
            comboBox.BackColor = SystemColors.Window;
            comboBox.ForeColor = SystemColors.WindowText;
        }
    }

    private static void ApplyLabelColors(Label label, bool isDarkMode)
    {
        if (isDarkMode)
        {
            // テキスト色を変更、透明な背景はそのままにする
            label.ForeColor = DarkControlForeColor;
            // 必要に応じて背景色を設定
            if (label.BackColor != Color.Transparent)
            {
                label.BackColor = DarkControlBackColor;
            }
        }
        else
        {
            label.ForeColor = SystemColors.ControlText;
            if (label.BackColor != Color.Transparent)
            {
                label.BackColor = SystemColors.Control;
            }
        }
    }

    private static void ApplyPanelColors(Panel panel, bool isDarkMode)
    {
        if (isDarkMode)
        {
            panel.BackColor = DarkControlBackColor;
            panel.ForeColor = DarkControlForeColor;
        }
        else
        {
            panel.BackColor = SystemColors.Control;
            panel.ForeColor = SystemColors.ControlText;
        }
    }

    private static void ApplyGroupBoxColors(GroupBox groupBox, bool isDarkMode)
    {
        if (isDarkMode)
        {
            groupBox.BackColor = DarkControlBackColor;
            groupBox.ForeColor = DarkControlForeColor;
        }
        else
        {
            groupBox.BackColor = SystemColors.Control;
            groupBox.ForeColor = SystemColors.ControlText;
        }
    }

    private static void ApplyListViewColors(ListView listView, bool isDarkMode)
    {
        if (isDarkMode)
        {
            listView.BackColor = DarkControlBackColor;
            listView.ForeColor = DarkControlForeColor;
        }
        else
        {
            listView.BackColor = SystemColors.Window;
            listView.ForeColor = SystemColors.ControlText;
        }
    }

    /// <summary>
    /// Catch-all for every control type not tested earlier in ApplyDarkMode.
    /// </summary>
    private static void ApplyDefaultControlColors(Control control, bool isDarkMode)
    {
        if (isDarkMode)
        {
            control.BackColor = DarkControlBackColor;
            control.ForeColor = DarkControlForeColor;
        }
        else
        {
            control.BackColor = SystemColors.Control;
            control.ForeColor = SystemColors.ControlText;
        }
    }
}
