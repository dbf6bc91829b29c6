/*
 * Holds the save hooks for approval requests, monthly target and bonus records, and sales orders.
 * The `...Once` methods run before a save: they fill defaults and throw `Hata` to reject the save.
 * The `...Sonra` methods run after a save and carry its effects into linked orders, returns, stock
 * and customer balances. `SiparisOnce` stores the previous order lines and a "lines changed" flag
 * through `BayrakYaz`, keyed by order id, and `SiparisSonra` reads them back to decide whether to
 * reprice or restore the lines. Repricing and restoring both end in `SiparisToplamlari`, which
 * rebuilds the order header totals from its line rows.
 */
using System;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    /// <summary>
    /// A null `eski` means a new request. For an existing one, this method only allows a single
    /// move out of "bekliyor", and a decision must come from an authorised user.
    /// </summary>
    public static Kayit OnayOnce(Kayit t, Kayit eski, Uygulama app)
    {
        // A new request starts as "bekliyor" with the current time as its request time, unless the
        // caller already supplied either value.
        if (eski == null)
        {
            t["durum"] = t.MetinVeyaNull("durum") ?? "bekliyor";
            t["talep_zamani"] = t.MetinVeyaNull("talep_zamani") ?? Tr.Simdi();
            return t;
        }
        // A save that carries no status keeps the stored one, so it counts as "unchanged" and
        // passes without checks.
        var yeni = t.MetinVeyaNull("durum") ?? eski.Metin("durum");
        if (yeni == eski.Metin("durum"))
        {
            return t;
        }
        // Any status change on a request that is no longer pending is rejected, so a decision is
        // final.
        if (eski.Metin("durum") != "bekliyor")
        {
            throw new Hata("Karar verilmiş talep yeniden değiştirilemez.");
        }
        // Only the two decision statuses need `OnayYetkili` and get the decider id and decision
        // time stamped. Any other change away from "bekliyor" passes without them.
        if (yeni is "onaylandi" or "reddedildi")
        {
            if (!OnayYetkili(app, t))
            {
                throw new Hata("Bu talebe karar verme yetkiniz yok (gereken: " +
                    (t.Metin("gereken_rol") == "yonetici" ? "Yönetici" : "Satış müdürü") + ").");
            }
            t["karar_veren_id"] = app.Kimlik.KullaniciId;
            t["karar_zamani"] = Tr.Simdi();
        }
        return t;
    }

    /// <summary>
    /// Acts only on the pending-to-decided transition. Re-saving an already decided request
    /// therefore does not touch the order or return a second time.
    /// </summary>
    public static void OnaySonra(Kayit t, Kayit eski, Uygulama app)
    {
        if (eski == null || eski.Metin("durum") != "bekliyor"
            || t.Metin("durum") is not ("onaylandi" or "reddedildi"))
        {
            return;
        }
        if (!t.Bos("siparis_id"))
        {
            // The order changes only while it still waits in "onay_bekliyor". A rejection cancels
            // it with a reason such as "Reddedildi — <type label>: <note>", cut to 250 characters.
            var p = app.Bul("siparis", t.Tam("siparis_id"));
            if (p != null && p.Metin("durum") == "onay_bekliyor")
            {
                if (t.Metin("durum") == "reddedildi")
                {
                    var neden = "Reddedildi — " + Etiket(OnayTurleri, t.Metin("tur")) +
                        (!t.Bos("karar_notu") ? ": " + t.Metin("karar_notu") : string.Empty);
                    app.Kaydet("siparis", new Kayit { ["durum"] = "iptal", ["onay_nedeni"] = Tr.Kisalt(neden, 250) }, p.Id, null, KaydetSecenek.SessizSecenek);
                }
                else
                {
                    app.Kaydet("siparis", new Kayit { ["durum"] = "onaylandi" }, p.Id, null, KaydetSecenek.SessizSecenek);
                }
            }
        }
        // A linked return in "talep", "onay_bekliyor" or "depoya_ulasti" takes the request's
        // decision: "onaylandi" stays "onaylandi", and anything else becomes "reddedildi".
        if (!t.Bos("iade_id") && app.Bul("iade", t.Tam("iade_id")) is { } r
            && r.Metin("durum") is "talep" or "onay_bekliyor" or "depoya_ulasti")
        {
            app.Kaydet("iade", new Kayit { ["durum"] = t.Metin("durum") == "onaylandi" ? "onaylandi" : "reddedildi" },
                r.Id, null, KaydetSecenek.SessizSecenek);
        }
    }

    /// <summary>Talebin sonucunu plasiyere iletmek için WhatsApp bağlantısı; telefon yoksa null.</summary>
    public static string OnayWa(Uygulama app, Kayit t)
    {
        // No link is built when the request has no salesperson, the salesperson record is not
        // found, or it has no phone.
        var p = t.Bos("plasiyer_id") ? null : app.Bul("plasiyer", t.Tam("plasiyer_id"));
        if (p == null || p.Bos("telefon"))
        {
            return null;
        }
        // The order's display name is preferred over the return's. With neither linked, the
        // message starts with just " — ".
        var belge = !t.Bos("siparis_id") ? app.GorunumAdi("siparis", t.Tam("siparis_id")) :
            !t.Bos("iade_id") ? app.GorunumAdi("iade", t.Tam("iade_id")) : string.Empty;
        // Any status other than the two decisions is shown as "bekliyor".
        var durum = t.Metin("durum") switch { "onaylandi" => "ONAYLANDI", "reddedildi" => "REDDEDİLDİ", _ => "bekliyor" };
        var metin = belge + " — " + Etiket(OnayTurleri, t.Metin("tur")) + ": " + durum +
            (!t.Bos("karar_notu") ? "\nNot: " + t.Metin("karar_notu") : string.Empty);
        // The phone is converted to international form, and the whole message, newlines included,
        // is percent-escaped as the `text` query value.
        return "https://wa.me/" + Tr.TelefonUluslararasi(p.Metin("telefon")) + "?text=" + Uri.EscapeDataString(metin);
    }

    // ---------------- planlama / prim ----------------

    /// <summary>Dönem seçici: gelecek yıl, bu yıl ve önceki iki yıl, yeniden eskiye, YYYY-AA.</summary>
    public static OrderedDictionary<string, string> Donemler()
    {
        // Builds 4 years × 12 months = 48 entries. If the current year is Y, the first key is
        // (Y+1)-12 and the last is (Y-2)-01.
        var d = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        var yil = Saat.Simdi.Year;
        for (var y = yil + 1; y >= yil - 2; y--)
        {
            for (var ay = 12; ay >= 1; ay--)
            {
                d[y.ToString("0000", Inv) + "-" + ay.ToString("00", Inv)] = Tr.AyAdi(ay) + " " + y.ToString(Inv);
            }
        }
        return d;
    }

    /// <summary>Dönemin gerçekleşmesi: ciro/iade/tahsilat/ziyaret/yeni müşteri.</summary>
    public static PrimGerceklesme PrimGerceklesen(Uygulama app, long plasiyerId, string donem)
    {
        // The period's start is its first day. The end is the last day of the parsed month, e.g.
        // 29 for February in a leap year. An unparseable period falls back to today's month for
        // the end date.
        var bas = donem + "-01";
        var tarih = Tr.TarihCoz(bas) ?? Saat.Bugun;
        var son = new DateTime(tarih.Year, tarih.Month, DateTime.DaysInMonth(tarih.Year, tarih.Month))
            .ToString("yyyy-MM-dd", Inv);
        var db = app.Db;
        // Delivered orders (net total), approved returns, collections, visit count and new
        // customers, in that order. Timestamp columns run from 00:00:00 to 23:59:59, while the
        // return query compares the plain `tarih` dates.
        return new PrimGerceklesme(
            RoundMoney(db.DegerOndalik("SELECT COALESCE(SUM(`net_toplam`), 0) FROM `siparis` WHERE `plasiyer_id` = ? AND `durum` = 'teslim_edildi' AND `tarih_saat` BETWEEN ? AND ?",
                new object[] { plasiyerId, bas + " 00:00:00", son + " 23:59:59" }), 2),
            RoundMoney(db.DegerOndalik("SELECT COALESCE(SUM(`toplam`), 0) FROM `iade` WHERE `plasiyer_id` = ? AND `durum` = 'onaylandi' AND `tarih` BETWEEN ? AND ?",
                new object[] { plasiyerId, bas, son }), 2),
            RoundMoney(db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `plasiyer_id` = ? AND `tarih_saat` BETWEEN ? AND ?",
                new object[] { plasiyerId, bas + " 00:00:00", son + " 23:59:59" }), 2),
            db.DegerTam("SELECT COUNT(*) FROM `ziyaret` WHERE `plasiyer_id` = ? AND `tarih_saat` BETWEEN ? AND ?",
                new object[] { plasiyerId, bas + " 00:00:00", son + " 23:59:59" }),
            db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE `plasiyer_id` = ? AND `olusturma` BETWEEN ? AND ?",
                new object[] { plasiyerId, bas + " 00:00:00", son + " 23:59:59" }));
    }

    /// <summary>Tahsilat oranına göre çarpan: &lt;%80 ödenmez, %80–100 tam, %100 üstü 1,2 kat.</summary>
    public static decimal PrimCarpan(decimal tahsilatGerceklesme)
    {
        // Input is a percentage. Worked values: 79.9 → 0, 80 → 1, 100 → 1, 100.01 → 1.2.
        if (tahsilatGerceklesme < 80)
        {
            return 0m;
        }
        return tahsilatGerceklesme <= 100 ? 1m : 1.2m;
    }

    public static Kayit PrimOnce(Kayit h, Kayit eski, Uygulama app)
    {
        var pid = h.Tam("plasiyer_id");
        var donem = h.Metin("donem");
        // Uniqueness, the rate default and the actuals refresh all need both a salesperson and a
        // period. Without them, only the paid-status check below runs.
        if (pid != 0 && donem != string.Empty)
        {
            // Excluding the record's own id (0 for a new one) lets an existing target be re-saved,
            // while a second target for the same salesperson and period is refused.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `hedef_prim` WHERE `plasiyer_id` = ? AND `donem` = ? AND `id` <> ?",
                    new object[] { pid, donem, eski?.Id ?? 0L }) > 0)
            {
                // The message shows the month label when the period falls within the `Donemler`
                // range, and the raw text otherwise.
                throw new Hata("Bu plasiyerin " + (Donemler().TryGetValue(donem, out var etk) ? etk : donem) + " dönemi için hedef kaydı zaten var.");
            }
            // The rate is copied from the salesperson card only when the record has none, and
            // falls back to 0.
            h["prim_orani"] ??= app.Bul("plasiyer", pid)?.Ondalik("prim_orani") ?? 0m;
            // taslakken gerçekleşme her kayıtta yeniden çekilir; onaydan sonra dokunulmaz
            if ((h.MetinVeyaNull("onay_durumu") ?? "taslak") == "taslak" && System.Text.RegularExpressions.Regex.IsMatch(donem, @"^\d{4}-\d{2}$"))
            {
                var g = PrimGerceklesen(app, pid, donem);
                h["gerceklesen_ciro"] = g.Ciro;
                h["iade_toplam"] = g.Iade;
                h["gerceklesen_tahsilat"] = g.Tahsilat;
                h["gerceklesen_ziyaret"] = g.Ziyaret;
                h["gerceklesen_yeni_musteri"] = g.YeniMusteri;
            }
        }
        // Once a record is "odendi", any save that moves it to another approval state is refused.
        if (eski != null && eski.Metin("onay_durumu") == "odendi" && h.Metin("onay_durumu") != "odendi")
        {
            throw new Hata("Ödenmiş prim kaydı geri alınamaz.");
        }
        return h;
    }

    // ---------------- siparişler ----------------

    public static Kayit SiparisOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        var rol = CurrentRole(app);

        // Sahada satan plasiyer kendi işini girer: plasiyeri kimlikten gelir (elle başkası yazılamaz);
        // kendisine atanmamış müşteriye sipariş açamaz.
        var cari = s.Bos("musteri_id") ? null : app.Bul("musteri", s.Tam("musteri_id"));
        // For the salesperson role, the order's salesperson is always overwritten with the user's
        // own card. The order must already be theirs, and the customer must be assigned to them.
        if (rol == "plasiyer")
        {
            var ben = AktifPlasiyerId(app);
            if (ben == 0)
            {
                throw new Hata("Kullanıcınız bir plasiyer kartına bağlı değil; yöneticinizden eşleştirme isteyin.");
            }
            if (eski != null && eski.Tam("plasiyer_id") != ben)
            {
                throw new Hata("Başka bir plasiyerin siparişini değiştiremezsiniz.");
            }
            if (cari != null && cari.Tam("plasiyer_id") != ben)
            {
                throw new Hata("Bu müşteri size atanmamış; siparişi satış müdürünüz girebilir.");
            }
            s["plasiyer_id"] = ben;
        }

        // The customer record fills the salesperson, payment method ("vadeli" when the customer
        // has none) and payment days, but only where the order leaves them empty.
        if (cari != null)
        {
            if (s.Bos("plasiyer_id") && !cari.Bos("plasiyer_id"))
            {
                s["plasiyer_id"] = cari.Tam("plasiyer_id");
            }
            if (s.Bos("odeme_sekli"))
            {
                s["odeme_sekli"] = cari.Bos("odeme_sekli") ? "vadeli" : cari.Metin("odeme_sekli");
            }
            if (s["vade_gun"] == null || s.Metin("vade_gun") == string.Empty)
            {
                s["vade_gun"] = cari.Tam("vade_gun");
            }
            // A passive customer blocks only new orders, so existing orders for that customer can
            // still be edited.
            if (eski == null && cari.Metin("durum") == "pasif")
            {
                throw new Hata("Pasif müşteriye sipariş açılamaz.");
            }
        }
        // When no source is given, it is "saha" for salespeople and "ofis" for everyone else.
        if (s.Bos("kaynak"))
        {
            s["kaynak"] = rol == "plasiyer" ? "saha" : "ofis";
        }

        // Sipariş akışı denetlenir: yeni sipariş taslak/onaylı, mevcudu yalnız izinli geçişle.
        var yeniD = s.MetinVeyaNull("durum") ?? "onaylandi";
        var eskiD = eski?.MetinVeyaNull("durum");
        if (eski == null && yeniD is not ("taslak" or "onay_bekliyor" or "onaylandi"))
        {
            throw new Hata("Yeni sipariş «Taslak» ya da «Onaylandı» olarak açılır; toplama, sevk ve teslim durumları sevkiyattan gelir.");
        }
        if (eski != null && yeniD != eskiD)
        {
            // Leaving "iptal" is allowed only back to "taslak", and only for a manager or the
            // system. Other moves come from `SiparisGecisleri`, and a status missing from that
            // table allows no move.
            var izinli = eskiD == "iptal"
                ? (YoneticiVeyaSistem(app) ? new[] { "taslak" } : Array.Empty<string>())
                : (eskiD != null && SiparisGecisleri.TryGetValue(eskiD, out var g) ? g : Array.Empty<string>());
            if (!izinli.Contains(yeniD))
            {
                throw new Hata("Sipariş «" + Etiket(SiparisDurum, eskiD) + "» durumundayken «" + Etiket(SiparisDurum, yeniD) + "» yapılamaz.");
            }
            // sevk planına düşmüş sipariş iptal edilemez: önce sevkiyattan çıkarılır
            if (yeniD == "iptal" && app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat_kalem` WHERE `siparis_id` = ?", new object[] { eski.Id }) > 0)
            {
                throw new Hata("Sevkiyat planındaki sipariş iptal edilemez; önce sevkiyattan çıkarın.");
            }
        }
        // The delivery time is stamped the first time an order is saved as delivered without one.
        if (yeniD == "teslim_edildi" && s.Bos("teslim_zamani"))
        {
            s["teslim_zamani"] = Tr.Simdi();
        }

        // A null line list means the lines were not submitted with this save, and all line checks
        // are skipped.
        if (kalemler != null)
        {
            if (!kalemler.Any(r => r.Tam("koli") > 0 || r.Tam("adet") > 0))
            {
                throw new Hata("Siparişte koli ya da adet girilmiş en az bir ürün olmalı.");
            }
            if (eski != null)
            {
                // Free lines are excluded on both sides, because repricing regenerates them. Only
                // paid lines are compared, through `KalemImzasi`.
                var onceki = app.Kalemler("siparis", eski.Id);
                var bedavaIdler = onceki.Where(r => r.Tam("bedava_mi") == 1).Select(r => r.Id).ToHashSet();
                var oncekiNet = onceki.Where(r => r.Tam("bedava_mi") != 1).ToList();
                var yeniNet = kalemler.Where(r => !bedavaIdler.Contains(r.Tam("id"))).ToList();
                var degisti = KalemImzasi(oncekiNet) != KalemImzasi(yeniNet);
                // These flags pass the stored line set and the change result to `SiparisSonra`,
                // which runs after the lines are written.
                BayrakYaz(app, "sp_onceki_" + eski.Id, onceki);
                BayrakYaz(app, "sp_degisti_" + eski.Id, degisti);
                if (degisti && eskiD is "sevk_edildi" or "teslim_edildi")
                {
                    throw new Hata("Sevk edilmiş siparişin kalemleri değiştirilemez; fark için iade kaydı açın.");
                }
                if (degisti && eskiD is "onaylandi" or "toplaniyor" && !YoneticiVeyaSistem(app))
                {
                    throw new Hata("Onaylanmış siparişin kalemlerini yalnız yönetici değiştirebilir.");
                }
            }
        }
        return s;
    }

    public static void SiparisSonra(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        var id = s.Id;
        if (kalemler != null)
        {
            // A new order always counts as changed. Otherwise the flag stored by `SiparisOnce`
            // decides.
            var degisti = eski == null || Cevir.Bool(Bayrak(app, "sp_degisti_" + id));
            // yeni, taslak/onayda/iptal sipariş ya da kalemi değişen sipariş yeniden fiyatlanır
            if (eski == null || eski.Metin("durum") is "taslak" or "onay_bekliyor" or "iptal" || degisti)
            {
                // Repricing rewrites the line rows. An unchanged order instead gets its stored
                // lines restored, so an edit that changed nothing does not change prices.
                SiparisFiyatla(app, s);
            }
            else
            {
                // değişmediyse olduğu gibi geri yüklenir — siparişi gezmek kaydı şişirmez
                SiparisKalemGeriYukle(app, id, Bayrak(app, "sp_onceki_" + id) as List<Kayit> ?? new List<Kayit>());
            }
            // Reloads the order so the totals and status checked below reflect the rewritten
            // lines.
            s = app.Bul("siparis", id) ?? s;
        }

        var eskiDurum = eski?.MetinVeyaNull("durum");
        // The approval check runs only when an order enters "onaylandi" or "onay_bekliyor" as new,
        // or from "taslak", "onay_bekliyor" or "iptal".
        var onaya = (s.Metin("durum") is "onaylandi" or "onay_bekliyor")
            && (eski == null || eskiDurum is "taslak" or "onay_bekliyor" or "iptal");
        if (onaya)
        {
            // `OnayEsitle` returns the status the checks call for and the reason. The row is
            // written only when either one differs from what is stored.
            var (yeni, neden) = OnayEsitle(app, s, SiparisDenetimleri(app, s));
            if (yeni != s.Metin("durum") || s.Metin("onay_nedeni") != neden)
            {
                app.Db.Guncelle("siparis", new Kayit
                {
                    ["durum"] = yeni,
                    ["onay_nedeni"] = neden != string.Empty ? Tr.Kisalt(neden, 250) : null
                }, id);
                s = app.Bul("siparis", id) ?? s;
            }
            // The warning is sent only when the order newly falls into "onay_bekliyor", not when
            // it stays there.
            if (yeni == "onay_bekliyor" && eskiDurum != "onay_bekliyor")
            {
                app.Bildir("uyari", s.Metin("siparis_no") + " onaya düştü: " + neden);
            }
        }
        if (s.Metin("durum") == "iptal")
        {
            // Cancelling an order marks its still-pending approval requests as "gecersiz" with a
            // fixed note, so they can no longer be decided.
            app.Db.Sorgu("UPDATE `onay_talebi` SET `durum` = 'gecersiz', `karar_notu` = ? WHERE `siparis_id` = ? AND `durum` = 'bekliyor'",
                new object[] { "Sipariş iptal edildi.", id });
        }

        // Stok: sevk/teslimat anında olur; durum değiştiyse kalemlere göre bir kez düşülür.
        var artik = s.Metin("durum") is "sevk_edildi" or "teslim_edildi";
        // `stok_dusuldu` records whether stock was taken. Stock moves only when that flag
        // disagrees with the shipped state: quantities are subtracted on shipping and added back
        // on leaving it. The flag is then updated so each transition counts once.
        if (artik != (s.Tam("stok_dusuldu") != 0))
        {
            foreach (var k in app.Kalemler("siparis", id))
            {
                StokEkle(app, k.Tam("urun_id"), (artik ? -1m : 1m) * k.Ondalik("miktar"));
            }
            app.Db.Guncelle("siparis", new Kayit { ["stok_dusuldu"] = artik ? 1L : 0L }, id);
        }

        // teslim edilen borç yazılır; iptal/geri çekilme geri alır
        CariEsitle(app, "siparis", s, eski, "musteri_id", s.Metin("durum") == "teslim_edildi" ? s.Ondalik("genel_toplam") : 0m);
        MusteriYenile(app, s.Tam("musteri_id"));
        // When the order moved to another customer, the previous customer is refreshed too.
        if (eski != null && eski.Tam("musteri_id") != s.Tam("musteri_id"))
        {
            MusteriYenile(app, eski.Tam("musteri_id"));
        }
    }

    public static void SiparisSilOnce(Kayit s, Uygulama app)
    {
        var d = s.Metin("durum");
        // Only orders in "taslak", "onay_bekliyor" or "iptal" may be deleted, and their approval
        // requests are deleted with them.
        if (d is not ("taslak" or "onay_bekliyor" or "iptal"))
        {
            throw new Hata("Onaylanmış sipariş silinemez; gerekiyorsa durumunu «İptal» yapın.");
        }
        app.Db.Sorgu("DELETE FROM `onay_talebi` WHERE `siparis_id` = ?", new object[] { s.Id });
    }

    // ---------------- ortak ----------------

    /// <summary>Siparişin ücretli kalemlerini tarihe ve müşteriye göre yeniden fiyatlar; ücretsiz satırlar
    /// silinip hesaptan yeniden eklenir, ardından toplamlar güncellenir. Güncellenen kalemlerin
    /// `olusturan_id`'sine dokunulmaz.</summary>
    public static void SiparisFiyatla(Uygulama app, Kayit s)
    {
        var id = s.Id;
        var cari = app.Bul("musteri", s.Tam("musteri_id"));
        // Without a resolvable customer, the order's lines and totals are left as they are.
        if (cari == null)
        {
            return;
        }
        var kalemler = app.Kalemler("siparis", id);
        var normal = kalemler.Where(r => r.Tam("bedava_mi") == 0).ToList();
        // Office pricing applies to managers, sales managers, accounting, or an empty role, and
        // only for orders whose source is not "saha" or "b2b".
        var ofisFiyati = CurrentRole(app) is "yonetici" or "satis_muduru" or "muhasebe" or ""
            && s.Metin("kaynak") is not ("saha" or "b2b");

        // Prices use the date part of the order's timestamp, or today when that part is empty.
        var h = SiparisHesapla(app, cari, normal, s.Metin("kaynak"),
            DatePart(s.Metin("tarih_saat")) is { Length: > 0 } g ? g : Tr.Bugun(), ofisFiyati);
        var simdi = Tr.Simdi();
        // Every free line is deleted first. The calculation's removed ids follow, then paid lines
        // with an id are updated, and fresh free lines are inserted under the current user.
        foreach (var k in kalemler)
        {
            if (k.Tam("bedava_mi") != 0)
            {
                app.Db.SilId("siparis_kalem", k.Id);
            }
        }
        foreach (var eski in h.Sil)
        {
            app.Db.SilId("siparis_kalem", eski);
        }
        foreach (var k in h.Odenen)
        {
            if (k.Tam("id") != 0)
            {
                app.Db.Guncelle("siparis_kalem", KalemDb(k).Birlestir(new Kayit { ["guncelleme"] = simdi }), k.Tam("id"));
            }
        }
        foreach (var k in h.Bedava)
        {
            app.Db.Ekle("siparis_kalem", KalemDb(k).Birlestir(new Kayit
            {
                ["siparis_id"] = id,
                ["olusturma"] = simdi,
                ["guncelleme"] = simdi,
                ["olusturan_id"] = app.Kimlik.KullaniciId
            }));
        }
        SiparisToplamlari(app, id);
        // The price list version is recorded only when the order has none, so later repricing
        // keeps the first version.
        if (s["fiyat_listesi_surum"] == null)
        {
            app.Db.Guncelle("siparis", new Kayit { ["fiyat_listesi_surum"] = h.Surum }, id);
        }
    }

    /// <summary>Kalemleri düzenlemeden önceki kümeye geri getirir: önceki kümede olmayan satırlar
    /// silinir, hâlâ var olanlar güncellenir, kaybolanlar aynı id ile yeniden eklenir.</summary>
    public static void SiparisKalemGeriYukle(Uygulama app, long id, List<Kayit> onceki)
    {
        var simdi = Tr.Simdi();
        // Keyed by line id. A duplicate id in `onceki` keeps its last occurrence.
        var onceId = new OrderedDictionary<long, Kayit>();
        foreach (var k in onceki)
        {
            onceId[k.Id] = k;
        }
        foreach (var k in app.Kalemler("siparis", id))
        {
            if (!onceId.ContainsKey(k.Id))
            {
                app.Db.SilId("siparis_kalem", k.Id);
            }
        }
        // Re-reads the surviving ids after the deletions, so each stored line is either updated in
        // place or inserted again.
        var kalan = app.Db.KolonTam("SELECT `id` FROM `siparis_kalem` WHERE `siparis_id` = ?", new object[] { id }).ToHashSet();
        foreach (var (eskiId, k) in onceId)
        {
            var alan = KalemDb(k);
            if (kalan.Contains(eskiId))
            {
                // aynı id hâlâ duruyor: satır güncellenir, yeni kayıt açılmaz
                app.Db.Guncelle("siparis_kalem", alan.Birlestir(new Kayit { ["guncelleme"] = simdi }), eskiId);
            }
            else
            {
                // A line that disappeared is reinserted with its old id, creation time and
                // creator. Its creation time falls back to now when the stored line has none.
                app.Db.Ekle("siparis_kalem", alan.Birlestir(new Kayit
                {
                    ["id"] = eskiId,
                    ["siparis_id"] = id,
                    ["olusturma"] = k.MetinVeyaNull("olusturma") ?? simdi,
                    ["guncelleme"] = simdi,
                    ["olusturan_id"] = k.TamVeyaNull("olusturan_id")
                }));
            }
        }
        SiparisToplamlari(app, id);
    }

    public static void SiparisToplamlari(Uygulama app, long id)
    {
        // A missing result row counts as zero for all three sums.
        var o = app.Db.Satir("SELECT COALESCE(SUM(`brut_tutar`), 0) AS ara, COALESCE(SUM(`net_tutar`), 0) AS net, COALESCE(SUM(`kdv_tutar`), 0) AS kdv FROM `siparis_kalem` WHERE `siparis_id` = ?", new object[] { id });
        var ara = RoundMoney(o?.Ondalik("ara") ?? 0m, 2);
        var net = RoundMoney(o?.Ondalik("net") ?? 0m, 2);
        var kdv = RoundMoney(o?.Ondalik("kdv") ?? 0m, 2);
        // Discount = gross − net, and grand total = net + VAT. Worked example: gross 1000, net
        // 900, VAT 180 give a discount of 100 and a grand total of 1080, each rounded to 2
        // decimals.
        app.Db.Guncelle("siparis", new Kayit
        {
            ["ara_toplam"] = ara,
            ["net_toplam"] = net,
            ["kdv_toplam"] = kdv,
            ["iskonto_toplam"] = RoundMoney(ara - net, 2),
            ["genel_toplam"] = RoundMoney(net + kdv, 2)
        }, id);
    }
}
