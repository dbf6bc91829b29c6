// Stand-in for the CY framework: the input controls (select, date, check box, number, money, text, long text).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

public enum AlanGenisligi { Ceyrek = 3, Ucte1 = 4, Yarim = 6, Genis = 8, Tam = 12 }

public sealed record SecimOgesi(string Deger, string Etiket, string? Aciklama = null);

// Alanın çerçevesi: üstte etiket, ortada kontrol, altta ipucu (ya da hata) satırı.
static class Cerceve
{
    public static (StackPanel Kok, TextBlock Alt) Kur(string? etiket, bool zorunlu, UIElement kontrol, string? aciklama)
    {
        var kok = new StackPanel();
        if (etiket is not null)
        {
            var e = Ui.Yazi(etiket + (zorunlu ? " *" : string.Empty), false, 12.5, true);
            e.Margin = new Thickness(0, 0, 0, 4);
            kok.Children.Add(e);
        }
        kok.Children.Add(kontrol);
        var alt = Ui.Yazi(aciklama, true, 11.5);
        alt.TextWrapping = TextWrapping.Wrap;
        alt.Margin = new Thickness(0, 3, 0, 0);
        alt.Visibility = aciklama is null ? Visibility.Collapsed : Visibility.Visible;
        kok.Children.Add(alt);
        return (kok, alt);
    }
}

public sealed class SecimAlani : UserControl
{
    readonly ComboBox kutu = new() { MinWidth = 100, Padding = new Thickness(6, 4, 6, 4) };

    public event EventHandler? Degisti;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosSecenek)
    {
        if (bosSecenek is not null) kutu.Items.Add(new ComboBoxItem { Content = bosSecenek, Tag = string.Empty });
        foreach (var s in secenekler) kutu.Items.Add(new ComboBoxItem { Content = s.Etiket, Tag = s.Deger, ToolTip = s.Aciklama });
        kutu.SelectedItem = kutu.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == (secili ?? string.Empty))
            ?? (kutu.Items.Count > 0 ? kutu.Items[0] : null);
        Content = Cerceve.Kur(etiket, false, kutu, null).Kok;
        kutu.SelectionChanged += (_, e) =>
        {
            e.Handled = true;
            Degisti?.Invoke(this, EventArgs.Empty);
        };
    }

    // Boş seçenekte null.
    public string? SeciliDeger => kutu.SelectedItem is ComboBoxItem { Tag: string { Length: > 0 } d } ? d : null;

    public bool SaltOkunur { get => !kutu.IsEnabled; set => kutu.IsEnabled = !value; }
}

public sealed class TarihAlani : UserControl
{
    public DatePicker Secici { get; } = new();

    public TarihAlani(string? etiket, DateTime? deger)
    {
        Secici.SelectedDate = deger;
        Content = Cerceve.Kur(etiket, false, Secici, null).Kok;
    }

    public DateTime? Deger => Secici.SelectedDate;
}

public sealed class OnayAlani : UserControl
{
    readonly CheckBox kutu;

    public event EventHandler? Degisti;

    public OnayAlani(string metin, bool deger)
    {
        kutu = new CheckBox { Content = metin, IsChecked = deger, VerticalContentAlignment = VerticalAlignment.Center };
        kutu.SetResourceReference(ForegroundProperty, "TextBrush");
        kutu.Checked += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        kutu.Unchecked += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Content = kutu;
    }

    public bool Deger => kutu.IsChecked == true;
}

// "12,5" (Türkçe) ya da "12.5" diye yazılan sayı; min/max aralığına sıkıştırılıp `ondalik` basamağa yuvarlanarak okunur.
public class SayiAlani : UserControl
{
    static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    protected readonly TextBox kutu = new() { MinWidth = 60, Padding = new Thickness(6, 4, 6, 4), TextAlignment = TextAlignment.Right };
    readonly TextBlock alt;
    readonly string? aciklama;
    readonly int ondalik;
    readonly decimal? min, max;

    public event EventHandler? Degisti;

    public SayiAlani(string? etiket, decimal? deger, int ondalik, string? sonek, bool zorunlu, string? aciklama, string? ipucu,
        decimal? min, decimal? max)
    {
        (this.ondalik, this.aciklama, this.min, this.max) = (ondalik, aciklama, min, max);
        UIElement kontrol = kutu;
        if (sonek is not null)
        {
            var s = Ui.Yazi(sonek, true);
            s.Margin = new Thickness(6, 0, 0, 0);
            s.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(s, Dock.Right);
            kontrol = new DockPanel { Children = { s, kutu } };
        }
        (var kok, alt) = Cerceve.Kur(etiket, zorunlu, kontrol, aciklama);
        Content = kok;
        ToolTip = ipucu;
        Deger = deger;
        kutu.TextChanged += (_, _) =>
        {
            AltYaz(aciklama, false);
            Degisti?.Invoke(this, EventArgs.Empty);
        };
        kutu.LostFocus += (_, _) => { if (Deger is { } d) Deger = d; };
    }

    public decimal? Deger
    {
        get
        {
            var t = kutu.Text.Trim().Replace(" ", string.Empty);
            if (!decimal.TryParse(t, NumberStyles.Number, t.Contains(',') ? Kultur : CultureInfo.InvariantCulture, out var d)) return null;
            if (min is { } a && d < a) d = a;
            if (max is { } b && d > b) d = b;
            return Math.Round(d, ondalik);
        }
        set => kutu.Text = value is { } d ? Math.Round(d, ondalik).ToString(ondalik > 0 ? "0." + new string('#', ondalik) : "0", Kultur) : string.Empty;
    }

    public void HataGoster(string mesaj)
    {
        AltYaz(mesaj, true);
        kutu.Focus();
    }

    void AltYaz(string? metin, bool hata)
    {
        alt.Text = metin ?? string.Empty;
        alt.Visibility = metin is null ? Visibility.Collapsed : Visibility.Visible;
        alt.SetResourceReference(TextBlock.ForegroundProperty, hata ? "DangerBrush" : "MutedBrush");
    }
}

public sealed class ParaAlani : SayiAlani
{
    public ParaAlani(string? etiket, decimal? deger, bool mercek, string? ipucu)
        : base(etiket, deger, 2, "₺", false, ipucu, null, null, null)
    {
        if (!mercek) return;
        kutu.FontSize = 20;
        kutu.FontWeight = FontWeights.SemiBold;
    }
}

public class MetinAlani : UserControl
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };

    public event EventHandler? Degisti;

    public MetinAlani(string? etiket, string? deger, string? placeholder, bool zorunlu, string? aciklama, string? ipucu, int maxEntry)
    {
        Kutu.Text = deger ?? string.Empty;
        Kutu.MaxLength = maxEntry;
        var g = new Grid { Children = { Kutu } };
        if (placeholder is not null)
        {
            var p = Ui.Yazi(placeholder, true);
            p.IsHitTestVisible = false;
            p.Margin = new Thickness(9, 5, 9, 0);
            g.Children.Add(p);
            void Goster() => p.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Goster();
            Kutu.TextChanged += (_, _) => Goster();
        }
        Content = Cerceve.Kur(etiket, zorunlu, g, aciklama).Kok;
        ToolTip = ipucu;
        Kutu.TextChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
    }

    public string Deger => Kutu.Text;

    public bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

public sealed class UzunMetinAlani : MetinAlani
{
    public UzunMetinAlani(string etiket) : base(etiket, null, null, false, null, null, 0)
    {
        Kutu.AcceptsReturn = true;
        Kutu.TextWrapping = TextWrapping.Wrap;
        Kutu.MinHeight = 72;
        Kutu.VerticalContentAlignment = VerticalAlignment.Top;
    }
}
