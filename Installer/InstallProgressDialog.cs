/*
 * Shows a fixed-size, always-on-top window without close, minimize or maximize buttons, holding
 * one status line and a 0–100 progress bar. The installer drives it through ShowStatus, which
 * shows the window on first use and processes pending messages so it repaints while the same
 * thread keeps working.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Показывает ход установки.
/// </summary>
internal sealed class InstallProgressDialog : Form
{
    private readonly Label _status;
    private readonly ProgressBar _progress;

    internal InstallProgressDialog(bool updating)
    {
        Text = updating ? "Обновление iConnectRU" : "Установка iConnectRU";
        ClientSize = new Size(380, 128);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = true;
        TopMost = true;

        _status = new Label
        {
            AutoSize = false,
            Location = new Point(24, 20),
            Size = new Size(332, 40),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font((SystemFonts.MessageBoxFont ?? Control.DefaultFont).FontFamily, 10)
        };
        _progress = new ProgressBar
        {
            Location = new Point(24, 76),
            Size = new Size(332, 22),
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Continuous
        };
        Controls.Add(_status);
        Controls.Add(_progress);
    }

    internal void ShowStatus(string message, int percentage)
    {
        // Values are clamped first because ProgressBar.Value throws outside Minimum..Maximum; for
        // example, 130 is shown as 100% and -5 as 0%.
        percentage = Math.Clamp(percentage, 0, 100);
        _status.Text = $"{message} {percentage}%";
        _progress.Value = percentage;
        if (!Visible)
        {
            Show();
        }
        Refresh();
        // The install work runs on this same UI thread, so without DoEvents the new text and bar
        // would not paint until all the work had finished.
        Application.DoEvents();
    }
}
