/*
 * Hosts a check box in the group box's caption area and routes Text to it; toggling the box
 * enables or disables every other child control, then re-raises the change as this control's own
 * CheckedChanged event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class CheckableGroupBox : GroupBox
{
    private CheckBox checkbox;

    public event EventHandler CheckedChanged;

    public CheckableGroupBox()
    {
        checkbox = new CheckBox
        {
            Location = new Point(10, 0),
            AutoSize = true,
            Parent = this
        };
        checkbox.CheckedChanged += Checkbox_CheckedChanged;
    }

    public bool Checked
    {
        get { return checkbox.Checked; }
        set
        {
            if (checkbox.Checked != value)
            {
                checkbox.Checked = value;
            }
        }
    }

    public override string Text
    {
        get { return checkbox.Text; }  // CheckBoxのTextを取得
        set { checkbox.Text = value; }  // CheckBoxのTextを設定
    }

    private void Checkbox_CheckedChanged(object sender, EventArgs e)
    {
        // 他のコントロールの有効/無効を切り替え
        foreach (Control ctrl in Controls)
        {
            // The check box itself is skipped, so unchecking the group never disables the only way
            // to enable it again.
            if (ctrl != checkbox)
            {
                ctrl.Enabled = checkbox.Checked;
            }
        }
        // このクラスのイベントも発火させる
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }
}
