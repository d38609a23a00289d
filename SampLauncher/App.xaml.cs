using System.Net;
using System.Windows;
using System.Windows.Media.Animation;

namespace SampLauncher;

public partial class App : Application
{
    /// <summary>
    /// The static constructor runs before any Timeline is made, so every animation in the app
    /// defaults to 120 fps unless it sets its own rate.
    /// </summary>
    static App()
    {
        // Устанавливаем высокую частоту кадров для анимаций
        Timeline.DesiredFrameRateProperty.OverrideMetadata(
            typeof(Timeline),
            new FrameworkPropertyMetadata { DefaultValue = 120 }
        );
    }

    // Обработка запуска приложения
    protected override void OnStartup(StartupEventArgs e)
    {
        // Устанавливаем протоколы безопасности для всех запросов
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 
                                                | SecurityProtocolType.Tls13;
        // OR-ing keeps the protocols already enabled and adds TLS 1.2 and 1.3 before any window
        // issues a request.
        base.OnStartup(e);
    }
}
