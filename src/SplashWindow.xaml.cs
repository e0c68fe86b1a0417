/*
 * Splash window that localizes its status line, loads an optional image from a splash folder next
 * to the executable, and closes itself about 2.5 seconds after loading: a 2-second wait followed
 * by a 0.5-second fade.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

namespace BrinoRio;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        // Translate status text using language detection
        try
        {
            string lang = MainWindow.DetectSystemLanguage();
            // Languages not listed, and the empty result of a failed detection, fall back to the
            // Portuguese text.
            StatusText.Text = lang switch
            {
                "en" => "Initializing services...",
                "es" => "Inicializando servicios...",
                "fr" => "Initialisation des services...",
                "pl" => "Inicjowanie usług...",
                "ru" => "Инициализация служб...",
                _ => "Inicializando serviços...",
            };
        }
        catch { }

        try
        {
            // Tenta carregar a imagem da pasta image ao lado do executável
            string imgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash", "splash windows.png");
            // When the file is missing, the image source set in XAML stays unchanged.
            if (File.Exists(imgPath))
            {
                SplashImage.Source = new BitmapImage(new Uri(imgPath));
            }
        }
        catch { }

        this.Loaded += SplashWindow_Loaded;
    }

    private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Tempo de exibição sincronizado
        await Task.Delay(2000);

        // Animação de Fade-out
        var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromSeconds(0.5));
        // Close runs only once the fade reaches opacity 0, so the window never vanishes mid-fade.
        fadeOut.Completed += (s, a) => this.Close();
        this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }
}
