using System.Windows;

using RyExportLibrary.Models;

namespace RyMember
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
