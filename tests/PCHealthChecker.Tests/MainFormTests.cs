/*
 * Drives the real main window through two analyses on its own UI thread. The Shown handler starts
 * a polling timer and clicks the button once. On each tick, a visible ResultForm has its title and
 * report text recorded and is closed with "Chiudi". Otherwise, once the main button is enabled
 * again, its text is recorded; after the first report it is clicked again, and after the second
 * the form is closed, which ends Application.Run and the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PCHealthChecker;
using Xunit;

namespace PCHealthChecker.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Opens the main window as Program.Main does, clicks "Avanti →", closes the result window
        /// with "Chiudi", then clicks "Nuova Analisi" for a second run.
        /// </summary>
        [Fact]
        public void MainForm_AvantiShowsTheReport_ChiudiLeadsToNuovaAnalisi()
        {
            var seen = new List<string>();
            var reports = new List<string>();

            // Windows Forms needs a single-threaded apartment thread with its own message loop,
            // which Application.Run provides.
            var thread = new Thread(() =>
            {
                using var form = new MainForm();
                var button = form.Controls.OfType<Button>().Single();
                var picture = form.Controls.OfType<PictureBox>().Single();
                seen.Add($"{form.Text} | {button.Text} | {picture.Image.Width}x{picture.Image.Height}");

                // A Windows Forms timer ticks on the UI thread, so the handler can read and click
                // controls directly.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    var result = Application.OpenForms.OfType<ResultForm>().FirstOrDefault(f => f.Visible);
                    if (result != null)
                    {
                        reports.Add($"{result.Text} | {result.Controls.OfType<TextBox>().Single().Text}");
                        result.Controls.OfType<Button>().Single(b => b.Text == "Chiudi").PerformClick();
                    }
                    else if (button.Enabled)
                    {
                        seen.Add(button.Text);
                        if (reports.Count == 1)
                            button.PerformClick();
                        else
                            form.Close();
                    }
                };
                form.Shown += (sender, e) =>
                {
                    timer.Start();
                    button.PerformClick();
                };
                Application.Run(form);
            });
            // A background thread does not keep the test process alive if the window never closes
            // and Join times out.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Assert.True(thread.Join(TimeSpan.FromSeconds(90)), "L'analisi non si è conclusa");
            // The first entry is the initial window state; each "Nuova Analisi" is recorded after
            // a report is closed.
            Assert.Equal(new[] { "Report Salute PC | Avanti → | 780x400", "Nuova Analisi", "Nuova Analisi" }, seen);
            Assert.Equal(2, reports.Count);
            Assert.All(reports, r => Assert.StartsWith("Report Salute PC - Risultati Analisi | === REPORT SALUTE PC ===", r));
        }
    }
}
