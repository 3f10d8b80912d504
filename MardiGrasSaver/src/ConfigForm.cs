/*
 * Builds a settings dialog from a Settings object as a two-column table: a title, crowd density,
 * seconds per scene, an HDR toggle and an HDR peak value, with OK and Cancel below. The controls
 * start from the Settings passed in. Only the OK button's Click handler copies them back and calls
 * Save, so Cancel or closing the window leaves the object unchanged. Both buttons carry
 * DialogResult values, which close the dialog when it is shown modally.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MardiGrasSaver
{
    class ConfigForm : Form
    {
        /// <summary>
        /// Kept so the OK handler, which runs long after the constructor, can write the edited
        /// values back.
        /// </summary>
        Settings st;

        public ConfigForm(Settings s)
        {
            st = s;
            Text = "Laissez les Bons Temps Screensaver";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);

            TableLayoutPanel tbl = new TableLayoutPanel();
            tbl.ColumnCount = 2;
            tbl.AutoSize = true;
            tbl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tbl.Dock = DockStyle.Fill;
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            int row = 0;
            Label title = new Label();
            title.Text = "Laissez les Bons Temps";
            title.AutoSize = true;
            title.Font = new Font(Font.FontFamily, Font.Size * 1.6f, FontStyle.Bold);
            title.Margin = new Padding(0, 0, 0, 12);
            tbl.Controls.Add(title, 0, row);
            tbl.SetColumnSpan(title, 2);
            row++;

            ComboBox densityBox = new ComboBox();
            densityBox.Width = 140;
            densityBox.DropDownStyle = ComboBoxStyle.DropDownList;
            densityBox.Anchor = AnchorStyles.Left;
            densityBox.Items.AddRange(new object[] { "Sparse", "Normal", "Dense" });
            // Density is stored as the list index (0 Sparse, 1 Normal, 2 Dense); any value outside
            // 0..2 makes this setter throw.
            densityBox.SelectedIndex = s.Density;
            AddRow(tbl, row++, "Crowd density:", densityBox);

            NumericUpDown secsBox = new NumericUpDown();
            // Minimum and Maximum are set before Value because the setter throws for a value
            // outside the range, so SceneSeconds must already lie within 15..300.
            secsBox.Minimum = 15; secsBox.Maximum = 300; secsBox.Value = s.SceneSeconds;
            secsBox.Width = 90;
            secsBox.Anchor = AnchorStyles.Left;
            AddRow(tbl, row++, "Seconds per scene:", secsBox);

            CheckBox hdrBox = new CheckBox();
            hdrBox.Text = "HDR10 output (when Windows HDR is on)";
            hdrBox.Checked = s.Hdr;
            hdrBox.AutoSize = true;
            hdrBox.Margin = new Padding(3, 10, 3, 6);
            tbl.Controls.Add(hdrBox, 0, row);
            tbl.SetColumnSpan(hdrBox, 2);
            row++;

            NumericUpDown peakBox = new NumericUpDown();
            peakBox.Minimum = 400; peakBox.Maximum = 10000; peakBox.Increment = 100;
            // PeakNits must likewise lie within 400..10000; the arrows step it by 100.
            peakBox.Value = s.PeakNits;
            peakBox.Width = 90;
            peakBox.Anchor = AnchorStyles.Left;
            AddRow(tbl, row++, "HDR peak (nits):", peakBox);

            // The peak field can only be edited while HDR is ticked, but its value is saved on OK
            // either way.
            hdrBox.CheckedChanged += delegate { peakBox.Enabled = hdrBox.Checked; };
            peakBox.Enabled = hdrBox.Checked;

            FlowLayoutPanel btns = new FlowLayoutPanel();
            btns.FlowDirection = FlowDirection.RightToLeft;
            btns.AutoSize = true;
            btns.Dock = DockStyle.Fill;
            btns.Margin = new Padding(0, 14, 0, 0);
            Button ok = new Button();
            ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.AutoSize = true;
            ok.MinimumSize = new Size(80, 0);
            Button cancel = new Button();
            cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel; cancel.AutoSize = true;
            cancel.MinimumSize = new Size(80, 0);
            // Right-to-left flow puts the first added control rightmost, so Cancel ends up on the
            // right with OK to its left.
            btns.Controls.Add(cancel);
            btns.Controls.Add(ok);
            tbl.Controls.Add(btns, 0, row);
            tbl.SetColumnSpan(btns, 2);

            Controls.Add(tbl);
            // Enter triggers OK and so runs the save handler; Esc triggers Cancel, which saves
            // nothing.
            AcceptButton = ok;
            CancelButton = cancel;

            // Copies every control back into the shared Settings and saves, before the dialog
            // closes with DialogResult.OK.
            ok.Click += delegate
            {
                st.Density = densityBox.SelectedIndex;
                st.SceneSeconds = (int)secsBox.Value;
                st.Hdr = hdrBox.Checked;
                st.PeakNits = (int)peakBox.Value;
                st.Save();
            };
        }

        /// <summary>
        /// Puts a caption in column 0 and the control in column 1 of the given row, replacing the
        /// control's own Margin.
        /// </summary>
        static void AddRow(TableLayoutPanel g, int row, string label, Control c)
        {
            Label l = new Label();
            l.Text = label;
            l.AutoSize = true;
            l.Anchor = AnchorStyles.Left;
            l.Margin = new Padding(3, 6, 12, 6);
            c.Margin = new Padding(3, 4, 3, 4);
            g.Controls.Add(l, 0, row);
            g.Controls.Add(c, 1, row);
        }
    }
}
