using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace JalvoTia.App.Services;

// Ícone de bandeja — o motivo de existir: comunicador precisa ficar sempre aberto e receber
// chamadas. Fechar a janela apenas esconde; só "Sair" realmente encerra.
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _window;
    private bool _hintShown;

    public TrayIcon(MainWindow window, Action exit)
    {
        _window = window;

        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "jalvotia.ico");
        _icon = new NotifyIcon
        {
            Text = "JalvoTia Softphone",
            Icon = File.Exists(icoPath) ? new Icon(icoPath) : SystemIcons.Application,
            Visible = true
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir JalvoTia Softphone", null, (_, _) => window.BringToFront());
        menu.Items.Add(new ToolStripSeparator());
        // Menu clicks arrive through WinForms, so exit is marshalled onto the WPF dispatcher.
        menu.Items.Add("Sair", null, (_, _) => System.Windows.Application.Current.Dispatcher.Invoke(exit));
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => window.BringToFront();

        // Primeira vez que a janela é escondida, avisa (balão) que o app continua na bandeja.
        window.IsVisibleChanged += (_, _) =>
        {
            // The hint is shown once per run, the first time the window is hidden for any reason.
            if (!window.IsVisible && !_hintShown)
            {
                _hintShown = true;
                ShowBalloon("JalvoTia Softphone", "Continuo em execução na bandeja para receber chamadas. Use \"Sair\" no menu para encerrar.");
            }
        };
    }

    public void ShowBalloon(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.ShowBalloonTip(5000);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _window.AllowClose = true; // encerramento real autorizado (janela pode fechar)
    }
}
