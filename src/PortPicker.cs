/*
 * Shows a modal dialog that lists the given boards and returns the one the user picks, or null.
 * Each board becomes one list line in the same order as the list passed in, so the chosen list
 * index is also the board's index.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelneLix
{
    // A dialog with the boards this PC can see, so Studio can be pointed at the
    // right one.
    internal static class PortPicker
    {
        public static PcBoard Pick(IWin32Window owner, List<PcBoard> boards)
        {
            using (var f = new Form())
            {
                f.Text = "Connect a board to Selletec Studio";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(460, 300);
                f.Font = new Font("Segoe UI", 9.5f);
                f.ShowInTaskbar = false;

                var info = new Label
                {
                    Dock = DockStyle.Top, Height = 44,
                    Padding = new Padding(12, 10, 12, 0),
                    Text = boards.Count == 0
                        ? "No board is plugged into this PC. Plug one in with a data cable, then try again."
                        : "Studio may use the board you choose here (its serial monitor and uploads) until you close Studio.",
                };
                var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                foreach (var b in boards)
                    list.Items.Add(b.Port + "   " + b.Name + (string.IsNullOrEmpty(b.Chip) ? "" : "  (" + b.Chip + ")"));
                // Preselecting the first board lets Enter connect straight away. With no boards
                // nothing is selected and Connect stays disabled.
                if (boards.Count > 0) list.SelectedIndex = 0;

                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                    Height = 44, Padding = new Padding(8),
                };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                var ok = new Button { Text = "Connect", DialogResult = DialogResult.OK, AutoSize = true,
                                      Enabled = boards.Count > 0 };
                // The panel flows right to left, so Cancel, added first, sits at the far right
                // with Connect beside it.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                // Double-clicking a selected board accepts the dialog just as Connect does.
                list.DoubleClick += (s, e) => { if (list.SelectedIndex >= 0) { f.DialogResult = DialogResult.OK; f.Close(); } };

                // Docked controls are laid out in reverse order of adding. Adding the Fill list
                // first lets it take only the space the label and buttons leave.
                f.Controls.Add(list);
                f.Controls.Add(info);
                f.Controls.Add(buttons);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                // OK with no selected board still yields null.
                if (f.ShowDialog(owner) != DialogResult.OK || list.SelectedIndex < 0) return null;
                return boards[list.SelectedIndex];
            }
        }
    }
}
