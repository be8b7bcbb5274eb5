/*
 * Keeps named string parameter sets per report for each Uygulama instance. Al creates the sets on
 * demand under a lock on the application's outer map. Ayarla, Yaz and Oku each go through Al and
 * then lock the returned set. Oku checks the page context before the stored set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace YapiKasa;

public static class YkRaporDurumu
{
    public static Dictionary<string, string> Al(Uygulama app, string rapor)
    {
        // The outer map is created once per application, and ConditionalWeakTable does not keep
        // that application alive.
        var raporlar = Tablo.GetValue(app, _ => new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal));
        lock (raporlar)
        {
            if (!raporlar.TryGetValue(rapor, out var parametreler))
            {
                parametreler = new Dictionary<string, string>(StringComparer.Ordinal);
                raporlar[rapor] = parametreler;
            }
            // The live shared set is returned and used after this lock is released, so the methods
            // here lock it again themselves.
            return parametreler;
        }
    }

    public static void Ayarla(Uygulama app, string rapor, Dictionary<string, string> parametreler)
    {
        var mevcut = Al(app, rapor);
        // The same set instance is kept and refilled, not replaced, so callers still holding the
        // set returned by Al see the new values. Passing that set itself back leaves it as it is.
        lock (mevcut)
        {
            if (ReferenceEquals(mevcut, parametreler)) return;
            mevcut.Clear();
            foreach (var (anahtar, deger) in parametreler)
            {
                mevcut[anahtar] = deger;
            }
        }
    }

    public static void Yaz(Uygulama app, string rapor, string ad, string? deger)
    {
        var mevcut = Al(app, rapor);
        lock (mevcut)
        {
            // A null value removes the key, so a later Oku on it falls through to null.
            if (deger == null)
            {
                mevcut.Remove(ad);
                return;
            }
            mevcut[ad] = deger;
        }
    }

    public static string? Oku(Uygulama app, SayfaBaglami sayfa, string rapor, string ad)
    {
        // A page value wins: with the page holding "a" and the stored set "b", the result is "a".
        string? sayfaDegeri = sayfa.Al(ad, null);
        if (sayfaDegeri != null)
        {
            return sayfaDegeri;
        }
        var mevcut = Al(app, rapor);
        lock (mevcut)
        {
            return mevcut.TryGetValue(ad, out var deger) ? deger : null;
        }
    }

    /// <summary>
    /// Applications are matched by reference identity.
    /// </summary>
    private static readonly ConditionalWeakTable<Uygulama, Dictionary<string, Dictionary<string, string>>> Tablo = new();
}
