/*
 * Builds a fixed-size dialog with two numeric fields seeded from a Settings object, a spacing
 * scale and a scene length in seconds. Field adds a label and then its box to a two-column grid,
 * so each pair forms one row, and the button row spans both columns under them. Only the OK click
 * copies the boxes back into the same Settings and calls Save; Cancel and Esc close without
 * touching it.
 */
using System;
using System.Windows.Forms;

namespace HarvestSaver
{
    /// <summary>
    /// The /c dialog. OK saves the two settings for the next start; Cancel leaves them.
    /// </summary>
    internal class ConfigForm : Form
    {
        internal readonly NumericUpDown Density, Seconds;
        internal readonly Button Ok;

        public ConfigForm(Settings st)
        {
            Text = "Harvest Gathering Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            // Spacing runs from 0.5 to 2 in steps of 0.1.
            Density = Field(grid, "Spacing (larger shows fewer figures)", 0.5m, 2m, 0.1m, st.DensityScale);
            Density.DecimalPlaces = 1;
            Seconds = Field(grid, "Seconds per scene", 10m, 300m, 5m, st.SceneSeconds);
            Ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var btns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            // With right-to-left flow the first control added sits rightmost, so Cancel ends up to
            // the right of OK.
            btns.Controls.Add(cancel);
            btns.Controls.Add(Ok);
            grid.Controls.Add(btns);
            grid.SetColumnSpan(btns, 2);
            Controls.Add(grid);
            AcceptButton = Ok;
            CancelButton = cancel;
            Ok.Click += delegate
            {
                // The boxes hold decimals, so their values are cast back to the float settings.
                st.DensityScale = (float)Density.Value;
                st.SceneSeconds = (float)Seconds.Value;
                st.Save();
            };
        }

        /// <summary>A stored value outside the range is pulled into it, since the box would
        /// refuse it.</summary>
        private static NumericUpDown Field(TableLayoutPanel grid, string label, decimal min, decimal max, decimal step, float value)
        {
            var box = new NumericUpDown { Minimum = min, Maximum = max, Increment = step, Width = 70 };
            // For example, a stored 400 seconds shows as 300, and a spacing of 0.2 shows as 0.5.
            box.Value = Math.Max(min, Math.Min(max, (decimal)value));
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(box);
            return box;
        }
    }
}
