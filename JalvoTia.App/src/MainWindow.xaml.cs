using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace JalvoTia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A notice disappears 8 seconds after it was last shown.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    public MainWindow()
    {
        InitializeComponent();
        _noticeTimer.Tick += (_, _) => HideNotice();
        SourceInitialized += (_, _) => EnableDarkTitleBar();
    }

    /// <summary>Saída real da aplicação (bandeja "Sair" / encerramento com confirmação).</summary>
    public event Action? ExitRequested;

    /// <summary>Quando true, o fechar da janela é real (Sair); o X apenas ESCONDE na bandeja.</summary>
    public bool AllowClose { get; set; }

    public void ShowNotice(string message, bool isError)
    {
        NoticeText.Text = message;
        NoticeBar.Background = (System.Windows.Media.Brush)FindResource(isError ? "DangerBrush" : "BlueBrush");
        NoticeBar.Visibility = Visibility.Visible;
        // Restarting the timer gives each new notice the full 8 seconds, even if an older one was
        // still showing.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private void HideNotice()
    {
        _noticeTimer.Stop();
        NoticeBar.Visibility = Visibility.Collapsed;
    }

    private void CloseNotice_Click(object sender, RoutedEventArgs e) => HideNotice();

    /// <summary>Traz a janela à frente (também restaura se minimizada).</summary>
    public void BringToFront()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off raises the window above other apps without leaving it
        // pinned on top.
        Topmost = true;   // pisca à frente e volta — viabiliza o "abrir" após chamada recebida
        Topmost = false;
        Focus();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until TrayIcon.Dispose sets AllowClose, closing only hides the window, so the app keeps
        // listening for calls.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();      // o X esconde na bandeja; o app segue em execução
            return;
        }
        base.OnClosing(e);
    }

    internal void RequestExit() => ExitRequested?.Invoke();

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>Pisca a janela na barra de tarefas (chamada recebida com o app recolhido).</summary>
    public void FlashTaskbar()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is zero before SourceInitialized, and in that case the window is not flashed.
        if (hwnd == IntPtr.Zero)
            return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = 0x0F, // FLASHW_ALL | FLASHW_TIMERNOFG
            uCount = uint.MaxValue,
            dwTimeout = 0
        };
        FlashWindowEx(ref info);
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>Title bar escura (DWM) — janela plana completa no tom do app; silencioso em Win10/Win11.</summary>
    private void EnableDarkTitleBar()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            int dark = 1;
            // Attribute 20 is tried first; a nonzero HRESULT falls back to 19. Any failure is
            // ignored, so the title bar just stays light.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int)); // atributo antigo (Win10 1809)
        }
        catch (DllNotFoundException) { }
    }
}
