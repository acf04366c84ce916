using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CADHealthMonitor.App.ViewModels;

namespace CADHealthMonitor.App
{
    /// <summary>
    /// The main window: everything is bound to MainViewModel; the code here only starts it,
    /// passes the language choice on and sorts dropped files.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.InitializeAsync();
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageBox.SelectedItem is ComboBoxItem { Tag: string code })
                _viewModel.SwitchLanguageCommand.Execute(code);
        }

        /// <summary>
        /// A dropped .json file is a knowledge-base update; any other files are logs to analyse.
        /// </summary>
        private async void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
                return;

            var knowledgeBaseFiles = files.Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var file in knowledgeBaseFiles)
                _viewModel.HandleKnowledgeBaseUpdate(file);

            var logFiles = files.Except(knowledgeBaseFiles).ToList();
            if (logFiles.Count > 0)
                await _viewModel.AnalyzeDroppedFilesAsync(logFiles);
        }
    }
}
