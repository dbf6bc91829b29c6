// Stand-in for the CY framework: the layout panels Yigin (a spaced stack) and EsitIzgara (a grid of equal columns).
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

// Görünür çocukları arasında, sonradan eklenenler dahil, `Aralik` kadar boşluk bırakan bir StackPanel.
public class Yigin : StackPanel
{
    public double Aralik { get; set; }

    bool Dikey => Orientation == Orientation.Vertical;

    protected override Size MeasureOverride(Size alan)
    {
        var sinir = Dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height);
        double ana = 0, capraz = 0;
        var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(sinir);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            ana += (n++ > 0 ? Aralik : 0) + (Dikey ? d.Height : d.Width);
            capraz = Math.Max(capraz, Dikey ? d.Width : d.Height);
        }
        return Dikey ? new Size(capraz, ana) : new Size(ana, capraz);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        double konum = 0;
        var n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (n++ > 0) konum += Aralik;
            var d = c.DesiredSize;
            c.Arrange(Dikey ? new Rect(0, konum, boyut.Width, d.Height) : new Rect(konum, 0, d.Width, boyut.Height));
            konum += Dikey ? d.Height : d.Width;
        }
        return boyut;
    }
}

// Hücreler arasında Bosluk bırakan SutunSayisi eşit sütun; bir sütun EsikGenislik'ten dar kalacaksa sütun sayısı azalır.
public class EsitIzgara : Panel
{
    public int SutunSayisi { get; set; } = 4;
    public double Bosluk { get; set; } = 16;
    public double EsikGenislik { get; set; }

    int Sutun(double genislik)
    {
        var s = Math.Max(1, SutunSayisi);
        if (EsikGenislik > 0 && !double.IsInfinity(genislik))
            s = Math.Clamp((int)((genislik + Bosluk) / (EsikGenislik + Bosluk)), 1, s);
        return s;
    }

    List<UIElement> Gorunen => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    protected override Size MeasureOverride(Size alan)
    {
        var ogeler = Gorunen;
        var s = Sutun(alan.Width);
        var gen = double.IsInfinity(alan.Width) ? double.PositiveInfinity : Math.Max(0, (alan.Width - Bosluk * (s - 1)) / s);
        double enGenis = 0, yukseklik = 0;
        for (var i = 0; i < ogeler.Count; i += s)
        {
            double satir = 0;
            foreach (var c in ogeler.Skip(i).Take(s))
            {
                c.Measure(new Size(gen, double.PositiveInfinity));
                satir = Math.Max(satir, c.DesiredSize.Height);
                enGenis = Math.Max(enGenis, c.DesiredSize.Width);
            }
            yukseklik += satir + (i > 0 ? Bosluk : 0);
        }
        return new Size(double.IsInfinity(alan.Width) ? enGenis * s + Bosluk * (s - 1) : alan.Width, yukseklik);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        var ogeler = Gorunen;
        var s = Sutun(boyut.Width);
        var gen = Math.Max(0, (boyut.Width - Bosluk * (s - 1)) / s);
        double y = 0;
        for (var i = 0; i < ogeler.Count; i += s)
        {
            var satir = ogeler.Skip(i).Take(s).ToList();
            var h = satir.Max(c => c.DesiredSize.Height);
            for (var j = 0; j < satir.Count; j++) satir[j].Arrange(new Rect(j * (gen + Bosluk), y, gen, h));
            y += h + Bosluk;
        }
        return boyut;
    }
}
