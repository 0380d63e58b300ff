/*
 * Manages scheduled tasks in one Task Scheduler folder through late-bound COM calls. Each public
 * method opens its own service connection with Baglan and then resolves the configured folder
 * through KlasorAl. Only Kaydet asks KlasorAl to create missing path segments. The other methods
 * treat a missing folder or task, signalled by the not-found HRESULTs, as empty, null or nothing
 * to do. KlasoruSil removes the folder path from its deepest segment upward and stops at the first
 * folder that still holds tasks or subfolders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BraviVo.Esitleme.Windows;

/// <summary>
/// Task Scheduler 2.0'a COM üzerinden doğrudan erişim.
/// </summary>
public sealed class ComZamanlayiciSistemi : IZamanlayiciSistemi
{
    private const int TaskCreateOrUpdate = 6;
    private const int TaskLogonInteractiveToken = 3;
    private const int TaskEnumHidden = 1;
    private const int HrNotFound = unchecked((int)0x80070002);
    private const int HrPathNotFound = unchecked((int)0x80070003);

    /// <summary>
    /// Backslash-separated folder path; empty segments are dropped wherever it is split, so leading
    /// or doubled backslashes do no harm.
    /// </summary>
    private readonly string _klasor;

    public ComZamanlayiciSistemi(string? klasor = null)
    {
        _klasor = klasor ?? "\\BraviVo\\Calvavia Pusula\\Esitleme";
    }

    private static dynamic Baglan()
    {
        // With throwOnError set, an unregistered ProgID throws here instead of returning null.
        var tur = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!;
        dynamic servis = Activator.CreateInstance(tur)!;
        // Nothing is cached, so every public call pays for a fresh service connection.
        servis.Connect();
        return servis;
    }

    /// <summary>
    /// Görev klasörünü alır; klasör yoksa ve <paramref name="olustur"/> doğruysa
    /// eksik ara klasörlerle birlikte oluşturur, değilse null döner.
    /// </summary>
    private dynamic? KlasorAl(dynamic servis, bool olustur)
    {
        try
        {
            return servis.GetFolder(_klasor);
        }
        catch (Exception ex) when (ex.HResult is HrNotFound or HrPathNotFound)
        {
            if (!olustur) return null;
        }

        // Walks down from the root one segment at a time, so only absent parts are created; for
        // \A\B where A exists and B does not, A is opened and B is created.
        dynamic klasor = servis.GetFolder("\\");
        foreach (var parca in _klasor.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                klasor = klasor.GetFolder(parca);
            }
            catch (Exception ex) when (ex.HResult is HrNotFound or HrPathNotFound)
            {
                klasor = klasor.CreateFolder(parca);
            }
        }
        return klasor;
    }

    public IReadOnlyList<string> Listele()
    {
        dynamic servis = Baglan();
        dynamic? klasor = KlasorAl(servis, olustur: false);
        if (klasor is null) return Array.Empty<string>();

        dynamic gorevler = klasor.GetTasks(TaskEnumHidden);
        var sonuc = new List<string>();
        int sayi = gorevler.Count;
        // The COM task collection is indexed from 1, so the loop runs from 1 to Count inclusive.
        for (int i = 1; i <= sayi; i++)
            sonuc.Add((string)gorevler[i].Name);
        return sonuc;
    }

    public string? XmlOku(string ad)
    {
        dynamic servis = Baglan();
        dynamic? klasor = KlasorAl(servis, olustur: false);
        if (klasor is null) return null;
        try
        {
            dynamic gorev = klasor.GetTask(ad);
            return (string)gorev.Xml;
        }
        catch (Exception ex) when (ex.HResult is HrNotFound or HrPathNotFound)
        {
            return null;
        }
    }

    public void Kaydet(string ad, string xml)
    {
        dynamic servis = Baglan();
        // The result cannot be null here because creation was requested; the create-or-update flag
        // lets RegisterTask replace an existing task with the same name.
        dynamic klasor = KlasorAl(servis, olustur: true)!;
        klasor.RegisterTask(
            ad,
            xml,
            TaskCreateOrUpdate,
            null,
            null,
            TaskLogonInteractiveToken,
            null
        );
    }

    public void Sil(string ad)
    {
        dynamic servis = Baglan();
        dynamic? klasor = KlasorAl(servis, olustur: false);
        if (klasor is null) return;
        try
        {
            klasor.DeleteTask(ad, 0);
        }
        catch (Exception ex) when (ex.HResult is HrNotFound or HrPathNotFound)
        {
            // Zaten yok; sessizce geç.
        }
    }

    /// <summary>
    /// Görev klasörü boşsa onu ve boş kalan üst klasörleri alttan yukarı siler;
    /// kök `\` klasörüne dokunmaz.
    /// </summary>
    public void KlasoruSil()
    {
        dynamic servis = Baglan();
        dynamic? klasor = KlasorAl(servis, olustur: false);
        if (klasor is null) return;
        // Any task, hidden ones included, keeps the whole path in place.
        if (klasor.GetTasks(TaskEnumHidden).Count != 0) return;

        var yollar = _klasor.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // For \A\B\C, indeks runs 3, 2, 1: it deletes C from \A\B, then B from \A, then A from the
        // root.
        for (int indeks = yollar.Length; indeks >= 1; indeks--)
        {
            string yol = "\\" + string.Join('\\', yollar.Take(indeks));
            dynamic altklasor = servis.GetFolder(yol);

            // Görev ya da alt klasör içeren klasör ve üstleri yerinde kalır.
            if ((int)altklasor.GetTasks(TaskEnumHidden).Count != 0 || (int)altklasor.GetFolders(0).Count != 0)
                return;

            dynamic ustklasor = servis.GetFolder(indeks == 1 ? "\\" : "\\" + string.Join('\\', yollar.Take(indeks - 1)));
            try
            {
                ustklasor.DeleteFolder(yollar[indeks - 1], 0);
            }
            catch (COMException)
            {
                // A failed deletion ends the walk and leaves the upper folders untouched.
                break;
            }
        }
    }
}
