using System.Windows;
using Licensing;

namespace CADHealthMonitor.App
{
    /// <summary>
    /// Shown when there is no valid license: the status, the machine id to send to the vendor,
    /// and a key box. DialogResult is true only after a valid activation.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private readonly LicenseManager _license;

        public LicenseWindow(LicenseManager license)
        {
            InitializeComponent();
            _license = license;
            StatusText.Text = license.Check().BuildStatusMessage;
            MachineIdBox.Text = license.GetMachineId();
        }

        private void OnActivate(object sender, RoutedEventArgs e)
        {
            var status = _license.Activate(KeyBox.Text);
            if (status.IsValid)
                DialogResult = true;
            else
                StatusText.Text = status.BuildStatusMessage;
        }
    }
}
