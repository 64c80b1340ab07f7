using System.Windows;

namespace TicketPrinterAgent;

/// <summary>
/// Lógica de interacción para App.xaml
/// </summary>
public partial class App : Application
{
}
