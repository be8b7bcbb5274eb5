/*
 * Declares, inside CashFlow, a template row record and a private cache state pairing a version
 * counter with an ordinal-keyed map of tuples holding a version, a count and a possibly null
 * value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YapiKasa;

public static partial class CashFlow
{
    public sealed record SablonSatiri(
        string Kod,
        string Ad,
        string Grup,
        string Birim,
        decimal M2Miktar,
        decimal Fiyat);

    private sealed class BellekDurumu
    {
        /// <summary>
        /// Entries record the version current when their computation began.
        /// </summary>
        public long Surum;
        /// <summary>
        /// Keys compare ordinally, so keys differing only in case are separate entries.
        /// </summary>
        public readonly Dictionary<string, (long Surum, long DegisiklikSayisi, object? Deger)> Kayitlar =
            new(StringComparer.Ordinal);
    }
}
