using System;
using System.Drawing;
using System.Windows.Forms;

namespace DinoSaver
{
    /// <summary>
    /// The settings dialog (/c): OK saves both values, Cancel leaves the saved ones as they were.
    /// </summary>
    internal class SettingsForm : Form
    {
        readonly Settings st;
        public readonly NumericUpDown Density, Seconds;

        public SettingsForm(Settings st)
        {
            this.st = st;
            Text = "Screensaver settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 130);
            // The ranges keep the values that Choreo needs: a positive density and scenes longer
            // than the 4.5 s cross-fade.
            Density = Box("Density", 15, 0.25m, 4m, 2, (decimal)st.DensityScale);
            Seconds = Box("Scene length (s)", 50, 5m, 600m, 0, (decimal)st.SceneSeconds);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(120, 90) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(205, 90) };
            ok.Click += (s, e) => Apply();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        NumericUpDown Box(string label, int y, decimal min, decimal max, int places, decimal value)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
            var n = new NumericUpDown { Location = new Point(160, y), Width = 120, Minimum = min, Maximum = max,
                DecimalPlaces = places, Increment = places > 0 ? 0.05m : 1m };
            n.Value = value;
            Controls.Add(n);
            return n;
        }

        /// <summary>
        /// What OK does: the boxes' values are kept for the next run.
        /// </summary>
        public void Apply()
        {
            st.DensityScale = (float)Density.Value;
            st.SceneSeconds = (float)Seconds.Value;
            st.Save();
        }
    }
}
