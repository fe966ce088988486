/*
 * Main window that, once loaded, awaits HttpUpdater's update check and passes itself in.
 */
using System.Windows;

namespace CannotCopyPasteJavaEditor_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// async void fits the Loaded event handler signature, and the await keeps the UI thread
        /// free during the check.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 起動時に更新を確認する
            await HttpUpdater.CheckAndUpdateAsync(this);
        }
    }
}
