/*
 * Holds a task's baseline in memory under the task lock and records each change in two places: the
 * full state and a pending set. A checkpoint appends the pending set to the change journal, and
 * Tamamla writes a new snapshot with the next generation and then removes the journal. Checkpoints
 * happen automatically when enough changes are pending or enough time has passed. Dispose writes
 * one last checkpoint and then releases the lock. Every mutating call fails once the lock is
 * released or when the stored files come from a newer version.
 */
using System;
using BraviVo.Esitleme;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BraviVo.Esitleme.Depo;

/// <summary>Kilit altında tabanı değiştirir ve değişiklik günlüğünü yazar.</summary>
public sealed class TabanOturumu : IDisposable
{
    private readonly DepoBaglami _b;
    private readonly Guid _id;
    private DepoKilidi? _kilit;
    private readonly Dictionary<string, TabanKaydi> _durum;
    /// <summary>
    /// Changes not yet written to the journal; a null value marks a deletion.
    /// </summary>
    private readonly Dictionary<string, TabanKaydi?> _bekleyen = new(StringComparer.Ordinal);
    private bool _saglam;
    private readonly bool _yeniSurum;
    private readonly int _noktaSayisi;
    private readonly TimeSpan _noktaSuresi;
    private long _nesil;
    private DateTimeOffset _sonNokta;
    private bool _gunlukVar;
    /// <summary>
    /// Set after the first checkpoint of the session, so later checkpoints append without reading
    /// the journal again.
    /// </summary>
    private bool _gunlukDogrulandi;

    internal TabanOturumu(DepoBaglami b, Guid id, DepoKilidi kilit, TabanYuklemesi yukleme,
        long nesil, bool yeniSurum, int noktaSayisi, TimeSpan noktaSuresi)
    {
        _b = b; _id = id; _kilit = kilit; _nesil = nesil; _yeniSurum = yeniSurum;
        _noktaSayisi = noktaSayisi; _noktaSuresi = noktaSuresi; _saglam = yukleme.Taban.Saglam;
        Durum = yukleme.Durum;
        _durum = new Dictionary<string, TabanKaydi>(StringComparer.Ordinal);
        foreach (var kayit in yukleme.Taban.Kayitlar)
        {
            _durum[kayit.Anahtar] = kayit;
        }
        _sonNokta = b.Saat();
        _gunlukVar = File.Exists(b.Klasor.TabanGunluk(id));
    }

    public TabanDurumu Durum { get; }
    public int Sayi => _durum.Count;
    public int BekleyenSayi => _bekleyen.Count;
    public int NoktaSayisi { get; private set; }

    public Taban Taban() => new(_durum.Values, _saglam);

    public void Koy(TabanKaydi kayit)
    {
        Denetle();
        _durum[kayit.Anahtar] = kayit;
        _bekleyen[kayit.Anahtar] = kayit;
        NoktaGerekirseYaz();
    }

    public void Cikar(string anahtar)
    {
        Denetle();
        var vardi = _durum.Remove(anahtar);
        // Removing a key that was never stored or pending adds no journal entry.
        if (vardi || _bekleyen.ContainsKey(anahtar))
            _bekleyen[anahtar] = null;
        NoktaGerekirseYaz();
    }

    /// <summary>
    /// Applies only the difference: keys missing from yeni are removed, and keys that are new or
    /// whose record compares unequal are put. If nothing differs, no call is made and no check
    /// runs.
    /// </summary>
    public void Degistir(Taban yeni)
    {
        var hedef = new Dictionary<string, TabanKaydi>(StringComparer.Ordinal);
        foreach (var kayit in yeni.Kayitlar)
            hedef[kayit.Anahtar] = kayit;
        foreach (var anahtar in _durum.Keys.Where(a => !hedef.ContainsKey(a)).ToList())
            Cikar(anahtar);
        foreach (var (anahtar, kayit) in hedef)
            if (!_durum.TryGetValue(anahtar, out var mevcut) || mevcut != kayit)
                Koy(kayit);
    }

    private void Denetle()
    {
        if (_kilit is null)
            throw new ObjectDisposedException(nameof(TabanOturumu));
        if (_yeniSurum)
            throw new DepoSurumuYeniHatasi();
    }

    private void NoktaGerekirseYaz()
    {
        if (_bekleyen.Count >= _noktaSayisi || _b.Saat() - _sonNokta >= _noktaSuresi)
            Nokta();
    }

    public void Nokta()
    {
        Denetle();
        if (_bekleyen.Count == 0)
        {
            _sonNokta = _b.Saat();
            return;
        }
        var yol = _b.Klasor.TabanGunluk(_id);
        Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
        var yeniGunluk = true;
        long gecerli = -1;
        // On the first checkpoint, an existing journal of the same generation is appended to. It
        // is replayed into a throwaway dictionary only to find damage, and any damage is truncated
        // at the last valid offset. A journal from another generation is overwritten with a fresh
        // header.
        if (!_gunlukDogrulandi && _gunlukVar)
        {
            var mevcut = AtomikDosya.Oku(yol);
            if (mevcut is not null && TabanBicimi.GunlukNesli(mevcut) == _nesil)
            {
                yeniGunluk = false;
                var (_, bozuk, son) = TabanBicimi.GunlukUygula(mevcut,
                    new Dictionary<string, TabanKaydi>(StringComparer.Ordinal));
                if (bozuk)
                    gecerli = son;
            }
        }
        else if (_gunlukDogrulandi)
        {
            yeniGunluk = false;
        }
        using (var akim = new FileStream(yol, yeniGunluk ? FileMode.Create : FileMode.OpenOrCreate,
            FileAccess.Write, FileShare.Read, 64 * 1024))
        {
            if (yeniGunluk)
                akim.Write(TabanBicimi.GunlukBasligi(_nesil));
            else
            {
                if (gecerli >= 0)
                    akim.SetLength(gecerli);
                akim.Seek(0, SeekOrigin.End);
            }
            foreach (var (anahtar, kayit) in _bekleyen)
                TabanBicimi.KayitYaz(akim, kayit, kayit is null ? anahtar : null);
            // Flushing to disk makes the checkpoint durable before the pending set is cleared.
            akim.Flush(flushToDisk: true);
        }
        _gunlukDogrulandi = true;
        _gunlukVar = true;
        _bekleyen.Clear();
        _sonNokta = _b.Saat();
        NoktaSayisi++;
    }

    public void Tamamla(Taban? yeni = null)
    {
        Denetle();
        if (yeni is not null)
        {
            _durum.Clear();
            foreach (var kayit in yeni.Kayitlar)
            {
                _durum[kayit.Anahtar] = kayit;
            }
        }
        // The snapshot is written before the journal is deleted. If a crash happens in between,
        // the old journal still carries the previous generation, so loading ignores it.
        var nesil = _nesil + 1;
        AtomikDosya.Yaz(_b.Klasor.Taban(_id), akim => TabanBicimi.SnapshotYaz(akim, nesil, _durum.Values), true);
        _nesil = nesil;
        _bekleyen.Clear();
        _sonNokta = _b.Saat();
        try { File.Delete(_b.Klasor.TabanGunluk(_id)); }
        catch (IOException) { }
        _gunlukVar = false;
        _gunlukDogrulandi = false;
        _saglam = true;
    }

    /// <summary>
    /// Drops pending changes and releases the lock without a checkpoint, so unwritten changes are
    /// lost.
    /// </summary>
    internal void CokmeBenzet()
    {
        _bekleyen.Clear();
        Interlocked.Exchange(ref _kilit, null)?.Dispose();
    }

    public void Dispose()
    {
        if (_kilit is null)
            return;
        try
        {
            // Skipped for a newer-version store, where Nokta would throw. The lock is still
            // released in the finally block.
            if (!_yeniSurum && _bekleyen.Count > 0)
                Nokta();
        }
        finally
        {
            // Interlocked.Exchange clears the field first, so the lock is disposed at most once.
            Interlocked.Exchange(ref _kilit, null)?.Dispose();
        }
    }
}
