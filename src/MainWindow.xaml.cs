using System.Windows;
using System.Windows.Threading;

namespace Zero.Windows;

/// <summary>
/// Home is the contacts tab; the other members map to discovery, sharing and profile.
/// </summary>
internal enum HomeTab
{
    /// <summary>Aba principal — Contatos (renomeada de Início em v0.7.0-alpha.3 pt38).</summary>
    Home,
    Discovery,
    Sharing,
    Profile
}

public partial class MainWindow : Window
{
    public MainWindow(string[] args)
    {
        InitializeComponent();
    }
}
