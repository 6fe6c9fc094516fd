using System.Windows.Forms;

namespace PCHealthChecker
{
    public partial class ResultForm
    {
        private TextBox? txtReport;
        private Button? btnSave;
        private Button? btnClose;
        private Label? lblTitle;

        // This method is intentionally left blank as controls are initialized in the constructor
        private void InitializeComponent()
        {
            // Resources and controls are initialized in the constructor
        }
    }
}
