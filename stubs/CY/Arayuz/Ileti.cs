// Stand-in for the CY framework: dialogs and the operating-system shell (message boxes, file dialogs, links, clipboard).
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace CY.Arayuz;

public static class Ileti
{
    // Kopyala'nın bildirimini (tur, mesaj) kabuk gösterir.
    public static Action<string, string>? Bildirici { get; set; }

    // Web adresi, tel: ya da wa.me bağlantısı.
    public static void Baglanti(string url) => KabuklaAc(url);

    public static void KabuklaAc(string yol)
    {
        try
        {
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or System.IO.FileNotFoundException)
        {
            Hata("Açılamadı: " + yol + "\n" + e.Message);
        }
    }

    public static void KlasordeGoster(string yol)
    {
        try
        {
            Process.Start("explorer.exe", "/select,\"" + yol + "\"");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Hata("Klasör açılamadı: " + e.Message);
        }
    }

    public static void Kopyala(string metin, string bildirim)
    {
        Clipboard.SetText(metin);
        Bildirici?.Invoke("basari", bildirim);
    }

    public static void Hata(string mesaj)
    {
        if (Application.Current?.MainWindow is { } sahip) MessageBox.Show(sahip, mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        else MessageBox.Show(mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // Verilen düğme metinleriyle bir soru; `evet` seçilirse true.
    public static bool Sor(string soru, string baslik, string evet, string hayir)
    {
        var pencere = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current?.MainWindow,
        };
        var sonuc = false;
        var evetB = Ui.Buton(evet, "ana", "onay", () => { sonuc = true; pencere.Close(); });
        var hayirB = Ui.Buton(hayir, "ikincil", "kapat", pencere.Close);
        evetB.IsDefault = true;
        hayirB.IsCancel = true;
        var metin = Ui.Yazi(soru);
        metin.TextWrapping = TextWrapping.Wrap;
        metin.MaxWidth = 440;
        var dugmeler = Ui.Yatay(8, evetB, hayirB);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        var icerik = Ui.Dikey(18, metin, dugmeler);
        icerik.Margin = new Thickness(20);
        pencere.Content = icerik;
        pencere.ShowDialog();
        return sonuc;
    }

    // filtre: "Ad (*.x)|*.x"; vazgeçilirse null.
    public static string? DosyaSec(string filtre)
    {
        var d = new OpenFileDialog { Filter = filtre };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static string? DosyaKaydet(string filtre, string varsayilanAd)
    {
        var d = new SaveFileDialog { Filter = filtre, FileName = varsayilanAd };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
