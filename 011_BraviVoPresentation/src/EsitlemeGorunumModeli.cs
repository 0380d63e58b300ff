using System;
using System.Collections.Generic;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;

namespace BraviVo.Presentation
{
    /// <summary>Arayüz katmanına giden salt-okunur esitleme görevi durumu.</summary>
    public sealed record SyncTaskInfo(
        GorevKaydi Record, IReadOnlyList<string> Codes, SyncTaskState State, string StateText,
        string LastRunText, string NextRunText, IlerlemeKaydi? Progress, CalismaBildirimi? LastNotice,
        int Deferred, int CloudQuestions)
    {
        /// <summary>Görevin tanımlayıcısı.</summary>
        public Guid Id => Record.Gorev.Id;

        /// <summary>Görevin adı.</summary>
        public string Name => Record.Gorev.Ad;

        /// <summary>Görev şu an çalışıyor mu? (Çalışıyor, bekliyor, iptal ediliyor.)</summary>
        public bool IsRunning => State is SyncTaskState.Running or SyncTaskState.Queued or SyncTaskState.Unresponsive;

        /// <summary>Görev şablonu sağlıklı mı? Hata kodu yoksa geçerlidir.</summary>
        public bool Valid => Codes.Count == 0;

        /// <summary>Erişilebilirlikte (ekran okuyucu) okunan ad.</summary>
        public string AutomationName => SyncTexts.AutomationName(Name, StateText);
    }

    /// <summary>Bir esitleme bildirimi: başlık, metin ve geçmiş satırı birlikte taşınır.</summary>
    public sealed record SyncNotice(Guid TaskId, string Title, string Text, bool Red, bool Failed, string HistoryText);

    /// <summary>Esitleme zamanlama talebinin arayüz tarafındaki soyut sonucu.</summary>
    public sealed record SyncSaveResult(SyncSaveOutcome Outcome, IReadOnlyList<string> Codes, bool ScheduleFailed, GorevKaydi Record);
}
