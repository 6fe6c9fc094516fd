/*
 * A modal window that shows a finished report read-only and can save it as a text file. The
 * constructor builds and places every control in code, since InitializeComponent adds none. The
 * save button opens a save dialog and hands the stored text to PCAnalyzer for writing; the close
 * button just closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PCHealthChecker
{
    public partial class ResultForm : Form
    {
        /// <summary>
        /// Holds the report text given to the constructor; both the text box and the save action
        /// use this same string.
        /// </summary>
        private readonly string _report;

        public ResultForm(string report)
        {
            InitializeComponent();
            _report = report;

            // Initialize controls here to ensure proper initialization
            var lblTitle = new Label
            {
                Text = "REPORT SALUTE PC",
                Size = new Size(200, 30),
                Location = new Point(290, 10),
                Font = new Font("Arial", 16, FontStyle.Bold),
                ForeColor = Color.DarkGreen,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Read-only and multiline with a vertical scrollbar; the monospaced font keeps the
            // report's '=' separator lines aligned.
            var txtReport = new TextBox
            {
                Text = _report,
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Location = new Point(10, 50),
                Size = new Size(660, 400),
                Font = new Font("Consolas", 10, FontStyle.Regular),
                BackColor = Color.White,
                ForeColor = Color.Black
            };

            var btnSave = new Button
            {
                Text = "Salva Report",
                Location = new Point(400, 470),
                Size = new Size(120, 40),
                Font = new Font("Arial", 12, FontStyle.Bold),
                BackColor = Color.LightBlue,
                FlatStyle = FlatStyle.Flat
            };

            var btnClose = new Button
            {
                Text = "Chiudi",
                Location = new Point(550, 470),
                Size = new Size(120, 40),
                Font = new Font("Arial", 12, FontStyle.Bold),
                BackColor = Color.LightGray,
                FlatStyle = FlatStyle.Flat
            };

            // Set form properties
            Text = "Report Salute PC - Risultati Analisi";
            Size = new Size(700, 550);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;

            // Add controls to form
            Controls.Add(lblTitle);
            Controls.Add(txtReport);
            Controls.Add(btnSave);
            Controls.Add(btnClose);

            // Event handlers
            btnSave.Click += (sender, e) => SaveReport();
            // Close ends ShowDialog in MainForm, which then disposes this form.
            btnClose.Click += (sender, e) => Close();
        }

        /// <summary>
        /// An async void event target: failures from the dialog or the write are caught here and
        /// shown, because no caller could observe them.
        /// </summary>
        private async void SaveReport()
        {
            try
            {
                // The suggested name embeds the current time as yyyyMMdd_HHmmss, so two saves in
                // different seconds suggest different names.
                string fileName = $"report_salute_pc_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                
                using var saveFileDialog = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = "File di testo (*.txt)|*.txt|Tutti i file (*.*)|*.*",
                    Title = "Salva Report Salute PC"
                };

                // Cancelling the dialog does nothing: no file is written and no message is shown.
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // A fresh analyzer is used only for its save method; no analysis runs.
                    var analyzer = new PCAnalyzer();
                    await analyzer.SaveReportToFileAsync(_report, saveFileDialog.FileName);
                    MessageBox.Show($"Report salvato con successo in:\n{saveFileDialog.FileName}", "Successo", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Errors from the save method arrive already prefixed, so the message reads
                // "Errore nel salvataggio: Errore nel salvataggio del report: …" followed by the
                // original text.
                MessageBox.Show($"Errore nel salvataggio: {ex.Message}", "Errore", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
