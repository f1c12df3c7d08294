/*
 * Edits the graphics settings in a dialog with three drop-downs (quality, render mode, scale) and
 * a background energy-saving checkbox. Nothing is written until Save: the scale goes through
 * SceneZoom.Save, and if that fails a message is shown, the dialog stays open and settings.Save is
 * not called, although quality and render mode are already assigned on the object. Otherwise every
 * field is stored, saved and the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace PritaTia {
internal sealed class GraphicsSettingsForm : PaperDialog {
    private readonly ReferenceSettings settings;
    private readonly ComboBox quality, render, scale;
    private readonly CheckBox energy;
    internal GraphicsSettingsForm(ReferenceSettings value) : base("游戏画质", 566, 345) {
        settings = value; Heading(this, "游戏画质", new Rectangle(28, 20, 510, 42)); Divider(this, 30, 76, 506);
        // The three drop-downs sit at lefts 30, 204 and 378, each 158 wide with a 16-pixel gap.
        quality = AddCombo("Flash 质量", new string[]{"Best", "High", "Low"}, settings.Quality, 30);
        render = AddCombo("渲染模式", new string[]{"Direct", "GPU", "Transparent"}, settings.RenderMode, 204);
        // The stored percent goes through SceneZoom.Load and gets a "%" suffix so it matches the
        // item text, such as "125%".
        scale = AddCombo("画面倍率", Array.ConvertAll(SceneZoom.Steps, delegate(int n) { return n + "%"; }),
            SceneZoom.Load(settings.ScalePercent) + "%", 378);
        energy = new CheckBox { Text = "最小化时降低画质，节省后台资源", Bounds = new Rectangle(30, 174, 505, 34), Checked = settings.BackgroundEnergySaving, ForeColor = Ink, Cursor = Cursors.Hand };
        Controls.Add(energy);
        Caption(this, "原生画面建议使用 Best、Direct 和 100% 倍率。提高倍率会放大原有贴图。", new Rectangle(30, 219, 504, 48), Muted);
        Divider(this, 30, 275, 506);
        Button cancel = ActionButton(this, "取消", new Rectangle(286, 289, 100, 40), false, DialogResult.Cancel);
        CancelButton = cancel;
        // DialogResult.None keeps the button from closing the dialog by itself; the click handler
        // sets OK only after the scale is saved.
        Button save = ActionButton(this, "保存设置", new Rectangle(398, 289, 138, 40), true, DialogResult.None);
        save.Click += delegate {
            settings.Quality = Convert.ToString(quality.SelectedItem);
            settings.RenderMode = Convert.ToString(render.SelectedItem);
            // Reverses the item text, so "150%" becomes 150.
            if (!SceneZoom.Save(int.Parse(Convert.ToString(scale.SelectedItem).Replace("%", "")))) {
                MessageBox.Show(this, "缩放设置保存失败，请检查登录器目录是否可写。", Text); return;
            }
            settings.BackgroundEnergySaving = energy.Checked; settings.Save(); DialogResult = DialogResult.OK; Close();
        };
        AcceptButton = save;
        ResumeLayout(true);
    }
    private ComboBox AddCombo(string name, string[] values, string selected, int left) {
        Caption(this, name, new Rectangle(left, 92, 158, 24), Muted);
        ComboBox box = new ComboBox { Location = new Point(left, 119), Size = new Size(158, 30), AccessibleName = name, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Sheet, ForeColor = Ink };
        // A stored value not in the list, such as "Medium", leaves no selection, so the first item
        // is chosen.
        box.Items.AddRange(values); box.SelectedItem = selected; if (box.SelectedIndex < 0) box.SelectedIndex = 0;
        Controls.Add(box); return box;
    }
}
}
