using System;
using System.Collections.Generic;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>Eşitleme alanına özel hizmetler: korunan kökler, klasör seçimi, yol denetimi, bulut klasörü algılama (D-2), zamanlama ve pencereler.</summary>
public interface ISyncSystem
{
    /// <summary>Eşitlemenin dokunmaması gereken korunan kökler.</summary>
    KorunanKokler ProtectedRoots { get; }

    /// <summary>Adı verilen yol bir bulut hizmetiyle eşitlenen bir klasörün içindeyse onun bilgisi; değilse <see cref="SyncCloudInfo.None"/> (D-2).</summary>
    SyncCloudInfo DetectCloud(string path);

    /// <summary>Adı verilen yol var mı, okunabiliyor mu, yazılabiliyor mu; serbest alan. <paramref name="tryWrite"/> verilirse yazma da sınanır.</summary>
    SyncPathProbe Probe(string path, bool tryWrite);

    /// <summary>Klasör seçimi. İptalde <c>null</c>.</summary>
    string? PickFolder(string title);

    /// <summary>Adı verilen görevin eşitlemesini başlatır; başlatılamazsa <c>false</c>.</summary>
    bool StartWorker(Guid taskId, SyncRunKind kind);

    /// <summary>Adı verilen görevin süren eşitlemesini iptal eder.</summary>
    void CancelRun(Guid taskId);

    /// <summary>Adı verilen klasörü Windows gezginiyle açar.</summary>
    bool OpenFolder(string path);

    /// <summary>Adı verilen görevi zamanlanmış görev olarak kurar; yazılamazsa <c>false</c>.</summary>
    bool SaveSchedule(GorevKaydi task);

    /// <summary>Adı verilen görevin zamanlanmış görevini kaldırır.</summary>
    void RemoveSchedule(Guid taskId);

    /// <summary>Görevlerin zamanlanmış görevlerini kayıtlarla uyumlu hale getirir; <paramref name="batteryAllowed"/> pilde çalışmaya izin verir. Geri dönüş, yapılan işin özetini verir.</summary>
    SyncScheduleState ReconcileSchedules(IReadOnlyList<GorevKaydi> tasks, bool batteryAllowed);

    /// <summary>Görev sihirbazını gösterir; tamamlanırsa <c>true</c>.</summary>
    bool ShowWizard(SyncWizardViewModel wizard);

    /// <summary>Bir bulut klasörüne yükleme uyarısını gösterir (D-2); onaylanırsa <c>true</c>.</summary>
    bool ShowConsent(SyncConsentViewModel consent);

    /// <summary>Eşitleme aydınlatma metnini ayrı bir pencerede gösterir.</summary>
    void ShowNotice();

    /// <summary>Adı verilen eşitleme işçisi hâlâ çalışıyor mu; varsayılan uygulama <c>false</c> verir.</summary>
    bool WorkerAlive(int processId, DateTimeOffset runStarted) => false;

    /// <summary>Adı verilen eşitleme işçisini sonlandırır; varsayılan uygulama <c>false</c> verir.</summary>
    bool EndWorker(int processId, DateTimeOffset runStarted) => false;
}

/// <summary>Bulut klasör algılaması (D-2): klasör bir bulut hizmetiyle eşitleniyor mu, hangisiyle.</summary>
public sealed record SyncCloudInfo(bool InCloud, string? Service)
{
    /// <summary>Bulut konumu yok.</summary>
    public static SyncCloudInfo None { get; } = new(false, null);
}

/// <summary>Adı verilen yolun var oluşu, okunuşu, yazılışı ve serbest alanı.</summary>
public sealed record SyncPathProbe(bool Exists, bool Readable, bool Writable, bool WriteTried, long? FreeBytes);

/// <summary>Zamanlanmış görevlerin uyumlandırma özeti.</summary>
public sealed record SyncScheduleState(int Registered, int Total, int Failed, bool Repaired);
