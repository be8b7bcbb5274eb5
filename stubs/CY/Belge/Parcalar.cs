// Stand-in for the CY framework (CY.Belge): the small value types a document writer takes —
// one info box (KutuIcerigi), one signature block (Imza) and an alignment (Hiza).
namespace CY.Belge;

/// <summary>One box of a side-by-side row (BelgeYazici.Kutular): a title and its lines.</summary>
public sealed record KutuIcerigi(string Baslik, params string?[] Satirlar);

/// <summary>One signature block of BelgeYazici.Imzalar: title, name, note under the line.</summary>
public sealed record Imza(string Unvan, string? Ad = null, string? Aciklama = null);

/// <summary>Horizontal alignment of an image.</summary>
public enum Hiza { Sol, Orta }
