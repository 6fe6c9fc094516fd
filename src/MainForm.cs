/*
 * Builds the start window by hand: a static ECG-style picture, a status label, a progress bar and
 * one button. Clicking the button plays a timed, scripted sequence of status messages and then
 * runs the real PCAnalyzer. Its report text is shown in a modal ResultForm. The button is disabled
 * for the whole run and re-enabled after the result window closes or after an error.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PCHealthChecker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The control fields are nullable because InitializeComponent assigns them, not their
        /// declarations, so the async methods check them for null before use.
        /// </summary>
        private PictureBox? picECG;
        private Button? btnNext;
        private Label? lblStatus;
        private ProgressBar? progressBar;

        /// <summary>
        /// InitializeComponent must run first: it creates the controls and sets the form's
        /// properties, and SetupForm then overrides the background colour.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            SetupForm();
        }

        /// <summary>
        /// Lays out every control by absolute pixel position inside the fixed 800x600 dialog, and
        /// renders the ECG picture once here instead of on each paint.
        /// </summary>
        private void InitializeComponent()
        {
            this.picECG = new PictureBox();
            this.btnNext = new Button();
            this.lblStatus = new Label();
            this.progressBar = new ProgressBar();
            
            ((System.ComponentModel.ISupportInitialize)(this.picECG)).BeginInit();
            this.SuspendLayout();
            
            // Form
            this.Text = "Report Salute PC";
            this.Size = new Size(800, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            
            // PictureBox for ECG-style image
            this.picECG.Size = new Size(780, 400);
            this.picECG.Location = new Point(10, 10);
            this.picECG.BackColor = Color.Black;
            this.picECG.BorderStyle = BorderStyle.FixedSingle;
            this.picECG.Image = CreateECGImage();
            
            // Status label
            this.lblStatus.Text = "Clicca 'Avanti' per iniziare l'analisi dello stato del PC...";
            this.lblStatus.Location = new Point(10, 420);
            this.lblStatus.Size = new Size(780, 30);
            this.lblStatus.Font = new Font("Arial", 10, FontStyle.Bold);
            this.lblStatus.ForeColor = Color.DarkBlue;
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            
            // Progress bar
            this.progressBar.Location = new Point(10, 460);
            this.progressBar.Size = new Size(780, 20);
            this.progressBar.Style = ProgressBarStyle.Continuous;
            this.progressBar.Minimum = 0;
            this.progressBar.Maximum = 100;
            this.progressBar.Value = 0;
            
            // Next button
            this.btnNext.Text = "Avanti →";
            this.btnNext.Location = new Point(650, 500);
            this.btnNext.Size = new Size(120, 40);
            this.btnNext.Font = new Font("Arial", 12, FontStyle.Bold);
            this.btnNext.BackColor = Color.Gold;
            this.btnNext.FlatStyle = FlatStyle.Flat;
            this.btnNext.Click += BtnNext_Click;
            
            // Add controls to form
            this.Controls.Add(this.picECG);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnNext);
            
            ((System.ComponentModel.ISupportInitialize)(this.picECG)).EndInit();
            this.ResumeLayout(false);
        }
        
        private void SetupForm()
        {
            this.BackColor = Color.White;
        }
        
        /// <summary>
        /// The bitmap is 780x400, the same size as picECG, so it is shown without scaling. The
        /// grid is drawn every 20 px under the waveform and the text.
        /// </summary>
        private Bitmap CreateECGImage()
        {
            // Create a simple ECG-style image
            Bitmap image = new Bitmap(780, 400);
            
            using (Graphics g = Graphics.FromImage(image))
            {
                // Antialiasing smooths the diagonal segments of the 3 px waveform; no image is
                // scaled, so the interpolation setting has nothing to act on.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                
                // Background
                g.FillRectangle(Brushes.Black, 0, 0, 780, 400);
                
                // Grid lines (ECG style)
                for (int x = 0; x < 780; x += 20)
                {
                    // x runs 0, 20, …, 760, giving 39 vertical lines; the loop below gives 20
                    // horizontal lines for y from 0 to 380, so no line is drawn at the right edge
                    // (x = 780) or the bottom edge (y = 400).
                    g.DrawLine(Pens.DarkGreen, x, 0, x, 400);
                }
                for (int y = 0; y < 400; y += 20)
                {
                    g.DrawLine(Pens.DarkGreen, 0, y, 780, y);
                }
                
                // ECG waveform
                using Pen ecgPen = new Pen(Color.Lime, 3);
                // DrawLines joins the 100 points with straight segments in array order, so the
                // points must be ordered left to right.
                PointF[] ecgPoints = GenerateECGWaveform();
                g.DrawLines(ecgPen, ecgPoints);
                
                // Title text
                using (Font titleFont = new Font("Arial", 16, FontStyle.Bold))
                {
                    // Both strings use fixed coordinates rather than measured text width, so
                    // changing the text or font needs the x positions adjusted by hand.
                    g.DrawString("REPORT SALUTE PC", titleFont, Brushes.Lime, 250, 20);
                }
                
                // Subtitle
                using (Font subtitleFont = new Font("Arial", 12))
                {
                    g.DrawString("Analisi completa dello stato del tuo computer", subtitleFont, Brushes.White, 220, 350);
                }
            }
            
            return image;
        }
        
        /// <summary>
        /// Builds 100 points spaced 7.8 px apart, so x spans 0 to 772.2, inside the 780 px bitmap.
        /// Every tenth point starts a beat: positions 5, 6 and 7 of each group of ten become a peak
        /// at y=120, a trough at y=240 and a small peak at y=180. The other points sit on the 200
        /// baseline, plus 0, 5 or 10 px; for example i=14 gives 14 % 3 = 2, so y = 210.
        /// </summary>
        private PointF[] GenerateECGWaveform()
        {
            // Generate a simple ECG-like waveform
            var points = new PointF[100];
            float baseY = 200;
            
            for (int i = 0; i < 100; i++)
            {
                float x = i * 7.8f;
                float y = baseY;
                
                // Create ECG-like spikes at intervals
                if (i % 10 == 5)
                {
                    y = baseY - 80; // High peak
                }
                else if (i % 10 == 6)
                {
                    y = baseY + 40; // Low trough
                }
                else if (i % 10 == 7)
                {
                    y = baseY - 20; // Small peak
                }
                else
                {
                    y = baseY + (i % 3) * 5; // Small variations
                }
                
                points[i] = new PointF(x, y);
            }
            
            return points;
        }
        
        /// <summary>
        /// Runs on the UI thread as an event handler; each await resumes there, so the controls can
        /// be updated directly after it.
        /// </summary>
        private async void BtnNext_Click(object? sender, EventArgs e)
        {
            if (btnNext == null || lblStatus == null || progressBar == null)
                return;

            // Disabling the button stops a second click from starting an overlapping run while the
            // awaits are pending.
            btnNext.Enabled = false;
            btnNext.Text = "Analisi in corso...";
            
            try
            {
                // Simulate analysis steps
                await SimulateAnalysis();
                
                // Show results
                lblStatus.Text = "Analisi completata! Apri il report...";
                // A fixed one-second pause lets the completion message show before the real
                // analysis begins.
                await Task.Delay(1000);
                
                // Generate report
                string report = await GeneratePCHealthReport();
                
                // Show results in a new window
                using (var resultForm = new ResultForm(report))
                {
                    // ShowDialog blocks until the report window closes; the using then disposes
                    // it, and only after that is the button re-enabled.
                    resultForm.ShowDialog();
                }
                
                btnNext.Text = "Nuova Analisi";
                btnNext.Enabled = true;
            }
            catch (Exception ex)
            {
                // Any exception from the animation, the analysis or the result window lands here;
                // the button returns to its initial caption so the user can retry.
                MessageBox.Show($"Errore durante l'analisi: {ex.Message}", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnNext.Text = "Avanti →";
                btnNext.Enabled = true;
            }
        }
        
        /// <summary>
        /// Only status text and timing. There are 20 steps of 500 ms each, about 10 seconds, plus a
        /// final one-second pause.
        /// </summary>
        private async Task SimulateAnalysis()
        {
            if (lblStatus == null || progressBar == null)
                return;

            string[] steps = {
                "Analisi dello stato del disco rigido...",
                "Verifica salute dei settori...",
                "Controllo temperature del sistema...",
                "Analisi memoria RAM...",
                "Verifica stato batteria (se presente)...",
                "Controllo integrità sistema operativo...",
                "Analisi processi in background...",
                "Verifica aggiornamenti di sistema...",
                "Controllo driver installati...",
                "Analisi spazio disco disponibile...",
                "Verifica prestazioni di rete...",
                "Controllo sicurezza sistema...",
                "Analisi registro di sistema...",
                "Verifica file di sistema corrotti...",
                "Controllo avvio rapido...",
                "Analisi applicazioni di avvio...",
                "Verifica connessioni di rete...",
                "Controllo stato dell'hardware...",
                "Analisi temperatura CPU e GPU...",
                "Verifica stabilità del sistema..."
            };
            
            for (int i = 0; i < steps.Length; i++)
            {
                lblStatus.Text = steps[i];
                // Each step adds 5, so step i (from 0) shows (i+1)*5: 5, 10, …, 100 after the
                // twentieth. The list length and the factor 5 must change together, or the value
                // would pass the bar's Maximum of 100.
                progressBar.Value = (i + 1) * 5;
                await Task.Delay(500); // Simulate work
            }
            
            progressBar.Value = 100;
            await Task.Delay(1000);
        }
        
        /// <summary>
        /// A new analyzer per run, so no problems or recommendations carry over from an earlier
        /// click.
        /// </summary>
        private async Task<string> GeneratePCHealthReport()
        {
            // Use the real PCAnalyzer to get actual PC information
            var analyzer = new PCAnalyzer();
            return await analyzer.AnalyzePCAsync();
        }
    }
}
