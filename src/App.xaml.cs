using System.Windows;

namespace CannotCopyPasteJavaEditor_WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
