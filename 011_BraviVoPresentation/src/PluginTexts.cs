/*
 * Holds the user-visible texts for the plugin pages as constants and turns them into finished
 * strings in two ways. Public helper methods fill the braced tokens of mostly private templates
 * with ordinal Replace calls. Counts and sizes are formatted through the invariant culture,
 * progress as a clamped whole percentage, and sizes as KB or MB. KitTexts and MailFormKitTexts
 * hand out the raw constants under dotted keys instead, with template tokens still in place, so a
 * page kit can look them up and fill them itself. The Permissions table feeds both KitTexts and
 * PermissionChanged, and ExternalPermissions decides which data-location sentence the consent
 * dialog uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraviVo.Core.Plugins;

namespace BraviVo.Presentation;

/// <summary>
/// Uygulamalar sayfalarının ortak metinleri. TASLAK: hukukçu/sahip onayı bekler.
/// </summary>
public static class PluginTexts
{
    public const string Status = "taslak; hukukçu/sahip onayı";

    /// <summary>
    /// The catalog, opening-mode and publication texts are plain constants. Each is also exported
    /// under its own key in KitTexts, so editing a value here changes what the page kit shows as
    /// well as what C# callers get.
    /// </summary>
    public const string NavGroup = "UYGULAMALAR";
    public const string CatalogFailed = "Uygulama listesi alınamadı. İnternet bağlantınızı denetleyip tekrar deneyin.";
    public const string CatalogExpired = "Uygulama listesi güncel değil: kurulu uygulamalar çalışır, yeni kurulum ve güncelleme yapılamaz.";
    public const string CatalogRetry = "Yeniden dene";
    public const string CatalogLoading = "Uygulama listesi alınıyor…";
    public const string CatalogNotRead = "Uygulama listesi henüz alınmadı. Kurulabilir uygulamaları görmek için listeyi alın.";
    public const string CatalogRead = "Listeyi al";
    public const string OpeningBox = "Pusula içinde açılır";
    public const string OpeningSeparateWindow = "Ayrı pencerede açılır";
    public const string NotPublished = "Bu uygulama henüz yayımlanmadı.";
    public const string SeparateInstall = "Çetele yeni ve ayrı bir kurulumdur. Ayrı pencerede açılan Çetele çalışmaya devam eder; onun verileri bulunursa ilk açılışta kopyalarının buraya alınması size sorulur.";

    /// <summary>
    /// These are the status labels for a plugin card. Fixed ones are public. The ones that carry a
    /// version or a percentage are private templates, filled by NotInstalledVersion, Downloading,
    /// Installed and UpdateAvailable, and also exported raw under durumlar.* keys. The kit's copy
    /// therefore still contains the literal {surum} or {yuzde} token and has to substitute it
    /// itself.
    /// </summary>
    public const string NotInstalled = "Kurulu değil";
    private const string NotInstalledVersionTemplate = "Kurulu değil · {surum}";
    public const string DataKept = "Kaldırıldı · verileri bu bilgisayarda";
    public const string StatusUnreadable = "Durum okunamadı";
    /// <summary>
    /// The {yuzde} token receives a whole number from 0 to 100 produced by Percent. The literal %
    /// sits before it, so a fraction of 0.42 renders as "İndiriliyor · %42".
    /// </summary>
    private const string DownloadingTemplate = "İndiriliyor · %{yuzde}";
    public const string Verifying = "Doğrulanıyor…";
    public const string Installing = "Kuruluyor…";
    private const string InstalledTemplate = "Kurulu · sürüm {surum}";
    private const string UpdateAvailableTemplate = "Güncelleme var · {surum}";
    public const string Starting = "Başlatılıyor…";
    public const string Running = "Çalışıyor";
    public const string Stopped = "Durdu";
    public const string NotResponding = "Yanıt vermiyor";
    public const string Withdrawn = "Yayından kaldırıldı";
    public const string UpdateRequired = "Güncelleme gerekli";
    public const string Closed = "Güvenlik nedeniyle kapatıldı";
    public const string Removing = "Kaldırılıyor…";

    /// <summary>
    /// The action labels are separate constants even where the words match. Update here and
    /// ConsentUpdate below hold the same word but sit under different kit keys, so either can be
    /// reworded without touching the other.
    /// </summary>
    public const string Install = "Yükle";
    public const string Open = "Aç";
    public const string Update = "Güncelle";
    public const string Remove = "Kaldır";
    public const string RemoveAndDelete = "Kaldır ve verilerimi sil";
    public const string Retry = "Tekrar dene";
    public const string Cancel = "İptal";
    public const string DeleteData = "Verilerimi sil";
    public const string GoToApps = "Uygulamalar sayfasını aç";

    /// <summary>
    /// The consent-dialog titles take the plugin name in {ad} through InstallTitle, UpdateTitle and
    /// UpdateComponentTitle. They are also exported raw as onay.baslik_*, so any edit must keep the
    /// token spelled exactly, because the replacement is an ordinal, case-sensitive match.
    /// </summary>
    private const string InstallTitleTemplate = "{ad} uygulamasını kur";
    private const string UpdateTitleTemplate = "{ad} güncellemesi yeni izin istiyor";
    private const string UpdateComponentTitleTemplate = "{ad} güncellemesi Python bileşenini istiyor";
    /// <summary>
    /// VersionLine fills {surum} with the version string and {boyut} with the output of Size, for
    /// example "Sürüm 1.2.0 · 1,5 MB".
    /// </summary>
    private const string VersionLineTemplate = "Sürüm {surum} · {boyut}";
    public const string Publisher = "Yayıncı: BraviVo. BraviVo yayın imzası doğrulandı; uygulamanın Windows kod imzası yoktur.";
    public const string PermissionsHeading = "Bu uygulama şunları ister";
    public const string Required = "Zorunlu";
    public const string New = "Yeni";
    /// <summary>
    /// Reason inserts the plugin's stated justification unchanged between the typographic quotes.
    /// No trimming or escaping is done here.
    /// </summary>
    private const string ReasonTemplate = "Uygulamanın açıklaması: “{gerekce}”";
    /// <summary>
    /// The {mb} token is filled by Component(int). ComponentLine calls it with ApproxPythonMb for
    /// every component kind except "node".
    /// </summary>
    private const string ComponentTemplate = "Ayrıca indirilecek: Python bileşeni (yaklaşık {mb} MB, imzası ve özeti denetlenir).";
    /// <summary>
    /// This is the default data-location sentence. DataPlaceFor returns it when none of the
    /// requested permission codes is in ExternalPermissions, which includes an empty code list.
    /// </summary>
    public const string DataPlace = "Verileriniz yalnız bu bilgisayarda durur; uygulama internete çıkamaz.";

    /// <summary>Dış erişim isteyen uygulamada bu cümle yanlış olur; verildiği izinle çelişir.</summary>
    public const string DataPlaceWithPermissions =
        "Verileriniz bu bilgisayarda durur. Uygulama doğrudan internete çıkamaz; yalnız yukarıda " +
        "onayladığınız izinler kapsamında Pusula üzerinden dışarı veri gönderebilir ya da bilgisayara " +
        "dosya yazabilir.";
    /// <summary>
    /// Background matches the arkaplan.calis permission description. That code is not in
    /// ExternalPermissions, so asking for it leaves the data-location sentence as DataPlace.
    /// </summary>
    public const string Background = "Bu uygulama, siz sayfasını kapatsanız da Pusula açıkken çalışmayı sürdürür.";
    public const string NoticeLink = "Aydınlatma metni";
    public const string NoticeUnreadable = "Uygulamanın aydınlatma metni okunamadı.";
    public const string ConsentInstall = "Kur";
    public const string ConsentUpdate = "Güncelle";
    public const string ConsentCancel = "Vazgeç";

    /// <summary>
    /// ApproxPythonMb is the size figure ComponentLine shows for any kind that is not exactly
    /// "node", including null or differently cased values.
    /// </summary>
    public const int ApproxPythonMb = 25;

    /// <summary>Node çalışma zamanının yaklaşık boyutu; kurulum onayındaki bileşen satırında görünür.</summary>
    public const int ApproxNodeMb = 33;

    /// <summary>
    /// The Node template is filled only through the "node" branch of ComponentLine, with
    /// ApproxNodeMb. It is also exported raw as onay.bilesen_node.
    /// </summary>
    private const string NodeComponentTemplate = "Ayrıca indirilecek: Node bileşeni (yaklaşık {mb} MB, imzası ve özeti denetlenir).";

    /// <summary>
    /// In the removal dialogs, RemoveTitle and DeleteTitle fill {ad}. The message and confirm texts
    /// are plain constants exported under kaldirma.* keys.
    /// </summary>
    private const string RemoveTitleTemplate = "{ad} kaldırılsın mı?";
    public const string RemoveMessage = "Uygulama kaldırılır; verileriniz bu bilgisayarda kalır. Yeniden kurarsanız kaldığınız yerden sürer.";
    public const string RemoveConfirm = "Kaldır";
    private const string DeleteTitleTemplate = "{ad} ve verileri silinsin mi?";
    public const string DeleteMessage = "Uygulama ve bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Bu işlem geri alınamaz.";
    public const string DeleteConfirm = "Kaldır ve verilerimi sil";
    public const string HasDependents = "Bu uygulamaya bağlı uygulamalar var; önce onları kaldırın.";
    /// <summary>
    /// There is one result template per completed operation. Updated and AutoUpdated fill the name
    /// first and then {surum}; the others take only the name.
    /// </summary>
    private const string InstalledResultTemplate = "{ad} kuruldu.";
    private const string UpdatedTemplate = "{ad} {surum} sürümüne güncellendi.";
    private const string AutoUpdatedTemplate = "{ad} {surum} sürümüne kendiliğinden güncellendi; yeni izin istemedi.";
    private const string RemovedTemplate = "{ad} kaldırıldı; verileriniz bu bilgisayarda duruyor.";
    private const string DeletedTemplate = "{ad} ve verileri silindi.";

    public const string InstallFailed = "Uygulama kurulamadı.";
    public const string RemoveFailed = "Uygulama kaldırılamadı.";
    public const string StartFailed = "Uygulama başlatılamadı.";
    public const string IntegrityFailed = "Uygulamanın dosyaları değişmiş görünüyor; güvenlik için açılmadı. Uygulamayı yeniden kurun.";
    /// <summary>
    /// Code wraps an error code in this label. The code is inserted as given, for example
    /// Code("E12") gives "(Kod: E12)".
    /// </summary>
    private const string CodeTemplate = "(Kod: {kod})";

    /// <summary>
    /// The outcome texts for a failed start after an update are fixed sentences with no tokens,
    /// exported under sonuclar.* keys.
    /// </summary>
    public const string RolledBack = "Yeni sürüm başlamadı; önceki sürüme dönüldü.";
    public const string RollbackFailed = "Yeni sürüm başlamadı ve önceki sürüme dönülemedi.";
    public const string KeptAfterMigration = "Yeni sürüm başlamadı. Veriler yeni sürüme taşındığı için önceki sürüme dönülmedi.";
    private const string DataDeletedTemplate = "{ad} uygulamasının verileri silindi.";

    /// <summary>
    /// The component download templates use the same Percent conversion as Downloading, so their
    /// values are clamped and rounded the same way.
    /// </summary>
    private const string PythonDownloadingTemplate = "Python bileşeni indiriliyor · %{yuzde}";
    public const string PythonInstalling = "Python bileşeni kuruluyor…";
    public const string PythonFailed = "Python bileşeni kurulamadı.";
    private const string NodeDownloadingTemplate = "Node bileşeni indiriliyor · %{yuzde}";
    public const string NodeInstalling = "Node bileşeni kuruluyor…";
    public const string NodeFailed = "Node bileşeni kurulamadı.";
    /// <summary>
    /// NodeUpdateReady and NodeUpdateRolledBack each fill only {ad}.
    /// </summary>
    private const string NodeUpdateReadyTemplate = "{ad} güvenlik güncellemesi hazır.";
    public const string RestartNow = "Yeniden başlat";
    private const string NodeUpdateRolledBackTemplate = "{ad} güvenlik güncellemesi denetimden geçmedi; uygulama önceki sürümle çalışmayı sürdürüyor.";

    /// <summary>
    /// The plugin page and tab strip texts below are fixed, apart from the close, limit and bell
    /// templates, which have their own fill methods.
    /// </summary>
    public const string PageStarting = "Uygulama başlatılıyor…";
    public const string WebViewMissing = "Uygulamanın sayfası için Microsoft Edge WebView2 gerekir; bu bilgisayarda bulunamadı.";
    public const string PageStopped = "Uygulama durdu.";

    public const string TabPusula = "Pusula";
    private const string TabCloseTemplate = "{ad} sekmesini kapat";
    public const string TabPrevious = "Önceki sekmeler";
    public const string TabNext = "Sonraki sekmeler";
    public const string TabSleeping = "Uyuyor. Tıklayınca açılır.";
    public const string TabPageDropped = "Uyuyor. Sayfa bellekten kaldırıldı, tıklayınca yeniden açılır.";
    public const string TabStoppedHint = "Durdu. Açıp yeniden deneyebilirsiniz.";
    public const string Unresponsive = "Yanıt vermiyor. Tekrar deneyince sayfa yeniden açılır, kaydedilmemiş yazı gider.";
    public const string PageReopened = "Sayfa yeniden açıldı. Kaydetmediğiniz yazı varsa yeniden girmeniz gerekir.";
    public const string ViewStopped = "Uygulamanın görünümü durdu.";
    public const string PageBusy = "Bu uygulamada işlem sürüyor. Bitince kendiliğinden açılır.";
    /// <summary>
    /// The running limit is not defined here. TooManyRunning inserts whatever count the caller
    /// passes, so TooManyRunning(5) yields "Aynı anda en çok 5 uygulama çalışabilir…".
    /// </summary>
    private const string TooManyRunningTemplate = "Aynı anda en çok {sayi} uygulama çalışabilir. Açık bir uygulamayı kapatıp tekrar deneyin.";
    public const string TooManyNote = "Arka planda çalışan uygulamalar da bu sayıya girer. Hangilerinin çalıştığını Uygulamalar sayfasında görebilirsiniz.";
    public const string Bell = "Bildirimler";
    /// <summary>
    /// BellCount fills the total unread count for the bell. NoticeLine fills one line per plugin
    /// with its name and its own count.
    /// </summary>
    private const string BellCountTemplate = "Bildirimler, {sayi} yeni";
    public const string BellEmpty = "Yeni bildirim yok.";
    private const string NoticeLineTemplate = "{ad}: {sayi} yeni bildirim";
    public const string BellClear = "Temizle";

    public const string DirtyTabTitle = "Sekme kapatılsın mı?";
    public const string DirtyTabMessage = "Kaydedilmemiş değişiklikler var.";
    public const string DirtyTabConfirm = "Kaydetmeden kapat";

    /// <summary>
    /// FolderTitle chooses between the read and write title with a bool. FolderWriteConfirmTitle
    /// fills the separate confirmation title, and all three templates are exported raw under
    /// klasor.* keys.
    /// </summary>
    private const string FolderReadTitleTemplate = "{ad} bu klasördeki dosyaları okumak istiyor";
    private const string FolderWriteTitleTemplate = "{ad} bu klasöre dosya yazmak istiyor";
    private const string FolderWriteConfirmTitleTemplate = "{ad} bu klasöre dosya yazsın mı?";
    public const string FolderWriteConfirmMessage = "Uygulama seçtiğiniz klasöre yeni dosyalar yazabilecek. Var olan dosyaları değiştirmez.";
    public const string FolderWriteConfirm = "Yazmaya izin ver";

    public const string PrintPreviewTitle = "Yazdırma önizlemesi";
    public const string PrintPdf = "PDF";
    public const string PrintPrint = "Yazdır";
    public const string PrintClose = "Kapat";
    public const string PrintNoPrinter = "Bu bilgisayarda tanımlı yazıcı yok.";
    public const string PrintPdfFailed = "PDF kaydedilemedi. Dosya başka bir programda açık olabilir ya da bu klasöre yazma izniniz olmayabilir.";
    public const string PrintFailed = "Belge yazıcıya gönderilemedi. Yazıcının açık ve bağlı olduğunu denetleyip tekrar deneyin.";

    public const string DocumentPrivacy = "Aydınlatma metni";
    public const string DocumentGuide = "Kullanım kılavuzu";
    /// <summary>
    /// This template is public, unlike most others. DocumentTitle fills {ad} with the plugin name
    /// and {belge} with either the guide label or the privacy-notice label.
    /// </summary>
    public const string DocumentTitleTemplate = "{ad}: {belge}";
    public const string ExternalLinkOff = "Dış bağlantı izni kapalı. İzni Pusula'nın Ayarlar › Uygulamalar bölümünden açabilirsiniz.";

    // E-posta hesabı ekranı ve gönderim istemi.
    public const string MailAccountTitle = "E-posta hesabı";
    public const string MailAccountNote = "Bu hesap Pusula'daki bütün uygulamalar için kullanılır. Uygulamalar şifreyi göremez.";
    public const string MailPending = "Eski programdaki e-posta hesabı bulundu, gözden geçirin.";
    /// <summary>
    /// This sentence names four allowed ports. The text only states them; nothing in this class
    /// checks a port.
    /// </summary>
    public const string MailPortAllowed = "Kapı 25, 465, 587 ya da 2525 olmalı.";
    public const string MailPasswordAgain = "Sunucu, kapı ya da kullanıcı adı değişti; kayıtlı şifre yeni sunucuya gönderilmez. Şifreyi yeniden yazın.";
    public const string MailSendTitle = "E-posta gönderilsin mi?";
    /// <summary>
    /// {ad} appears twice in this template. string.Replace substitutes every occurrence, so
    /// MailSendText fills both from a single name argument.
    /// </summary>
    public const string MailSendTextTemplate = "{ad} şu adreslere e-posta göndermek istiyor. Onaylarsanız bu adreslere, {ad} kapanana ya da gönderim sınırı dolana kadar yeniden sorulmaz.";
    public const string MailSubjectTemplate = "Konu: {konu}";
    public const string MailAttachmentsTemplate = "Ekler: {ekler}";
    public const string MailSend = "Gönder";
    public const string MailBulkTitle = "Toplu e-posta gönderilsin mi?";
    /// <summary>
    /// This template holds {ad} twice and {sayi} once, and MailBulkText fills all three. The hourly
    /// figure of 60 is fixed wording and is not tied to any constant.
    /// </summary>
    public const string MailBulkTextTemplate = "{ad} {sayi} adrese e-posta göndermek istiyor. Onaylarsanız bu adreslere, {ad} kapanana ya da gönderim sınırı dolana kadar yeniden sorulmaz. Saatte en çok 60 e-posta gönderilir.";
    public const int MailBulkShown = 20;
    public const string MailBulkMoreTemplate = "ve {sayi} adres daha";
    public const string MailBulkButtonTemplate = "{sayi} alıcıya gönder";
    public const string MailDeleteTitle = "E-posta hesabı silinsin mi?";
    public const string MailDeleteText = "Pusula'daki e-posta hesabı ve kayıtlı uygulama şifresi silinir. Bu hesabı kullanan bütün uygulamalar e-posta gönderemez.";
    public const string MailDeleteConfirm = "Hesabı sil";
    public const string MailTestSubject = "Pusula deneme e-postası";
    public const string MailTestText = "Bu e-posta, Pusula'daki e-posta hesabını denemek için gönderildi. Yanıtlamanız gerekmez.";
    /// <summary>
    /// MailFormKitTexts exports these form labels under underscore keys. FormSenderName is the
    /// exception: it is exported only through KitTexts, as eposta.gonderen_adi.
    /// </summary>
    public const string FormSenderName = "Gönderen adı";
    public const string FormSender = "Gönderen e-posta adresi";
    public const string FormUserNote = "Kullanıcı adı gönderen adresidir.";
    public const string FormProvider = "Sağlayıcı";
    public const string FormAdvanced = "Gelişmiş";
    public const string FormHost = "Sunucu";
    public const string FormPort = "Kapı";
    public const string FormSecurity = "Güvenlik";
    public const string FormSsl = "SSL";
    public const string FormStartTls = "STARTTLS";
    public const string FormAppPassword = "Uygulama şifresi";
    public const string FormAppPasswordNote = "Hesabınızın kendi şifresi değil, bu uygulama için üretilen uygulama şifresi gerekir.";
    public const string FormAppPasswordLink = "Uygulama şifresi oluştur ↗";
    public const string FormPasswordKept = "Kayıtlı şifre korunur; değiştirmek için yeni şifreyi yazın.";
    public const string FormTest = "Deneme gönder";
    public const string FormSending = "Gönderiliyor…";
    /// <summary>
    /// MailTestOk fills {adres}. MailFormKitTexts hands this template out raw as deneme_basarili,
    /// so the kit receives the token unfilled.
    /// </summary>
    public const string FormTestOkTemplate = "Deneme e-postası {adres} adresine gönderildi.";
    public const string FormTestFailed = "Deneme e-postası gönderilemedi.";
    public const string FormAuthHint = "Uygulama şifresini kullandığınızdan emin olun.";
    public const string FormSendFailed = "Deneme e-postası gönderilemedi. Bağlantınızı denetleyip tekrar deneyin.";
    public const string FormSave = "Kaydet";
    public const string FormSenderEmpty = "Gönderen e-posta adresini yazın.";
    public const string FormHostEmpty = "Sunucu adını yazın.";
    public const string FormPortInvalid = "Kapı 1–65535 arasında bir sayı olmalı.";
    public const string FormPasswordEmpty = "Uygulama şifresini yazın.";
    public const string MailSaveFailed = "E-posta hesabı kaydedilemedi. Tekrar deneyin.";

    // Veri sahibinin geçişi.
    public const string ImportTitle = "Çetele verileri bulundu";
    public const string ImportQuestion =
        "Bilgisayarınızda Çetele verisi bulundu. Bu verilerin kopyası Pusula'ya alınsın mı? Eski programdaki veriler olduğu gibi kalır.";
    public const string ImportCopy = "Verileri kopyala";
    public const string ImportEmpty = "Boş başla";
    public const string ImportEmptyTitle = "Boş başlansın mı?";
    public const string ImportEmptyConfirm =
        "Boş başlarsanız eski veriler sonradan otomatik alınmaz.";
    /// <summary>
    /// ImportMessage maps the import status codes onto these five sentences. Any other code falls
    /// back to StartFailed.
    /// </summary>
    public const string ImportDeclined = "Çetele açılmadı. Hazır olunca Tekrar dene.";
    public const string ImportPending = "Önce Çetele'yi açın.";
    public const string ImportDeferred = "Veriler şu an kopyalanamıyor. Önce eski Çetele'yi kapatın.";
    public const string ImportCopyFailed = "Veriler kopyalanamadı. Eski programdaki verilere dokunulmadı.";
    public const string ImportUnverified =
        "Taşınan veriler doğrulanamadı. Eski programdaki verileriniz yerinde duruyor. Doğrulanamayan kopya 30 gün sonra kendiliğinden silinir.";
    /// <summary>
    /// The ImportSupport property fills both tokens with fixed values. KitTexts exports the
    /// unfilled template as goc.destek.
    /// </summary>
    private const string ImportSupportTemplate = "BraviVo destek: {eposta} · {telefon}";
    /// <summary>
    /// ImportProgress uses this template only when the stage is "kopya", with the percentage taken
    /// from Percent.
    /// </summary>
    private const string ImportCopyingTemplate = "Veriler kopyalanıyor · %{yuzde}";
    public const string ImportPreparing = "Veriler hazırlanıyor…";

    // Veri silme seçenekleri.
    public const string RemovalMail ="Eski Çetele'den alınan e-posta hesabını da sil";
    public const string RemovalMailNote = "Hesap silinince bu hesabı kullanan uygulamalar e-posta gönderemez.";
    public const string RemovalMailKept = "Pusula e-posta hesabı silinmez.";
    /// <summary>
    /// RemovalMirror inserts the number of backup files that would be deleted. The count comes from
    /// the caller.
    /// </summary>
    private const string RemovalMirrorTemplate = "Belgeler'deki otomatik yedekleri de sil ({sayi} dosya)";
    public const string RemovalMirrorNote = "Bu kopyalar verilerinizin şifresiz tam kopyasıdır.";
    public const string RemovalMirrorKept = "Belgeler'deki yedekler durur.";
    public const string RemovalMailFailed = "E-posta hesabı silinemedi.";
    /// <summary>
    /// RemovalLeftovers uses this template, through RemovalMirrorLeft, only when the extras report
    /// more than zero backups left.
    /// </summary>
    private const string RemovalMirrorLeftTemplate = "Belgeler'deki {sayi} yedek silinemedi.";

    /// <summary>
    /// ResetTitle and ResetDone fill {ad}, while ResetMessage and ResetFailed are fixed.
    /// </summary>
    private const string ResetTitleTemplate = "{ad} uygulamasının verileri silinsin mi?";
    public const string ResetMessage = "Bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Uygulama kurulu kalır ve bir sonraki açılışta boş başlar. Bu işlem geri alınamaz.";
    private const string ResetDoneTemplate = "{ad} uygulamasının verileri silindi; uygulama kurulu kaldı.";
    public const string ResetFailed = "Veriler silinemedi.";
    /// <summary>
    /// PermissionChanged picks the on or off template and fills {izin} with the permission's
    /// description rather than its code whenever the code is a key in Permissions.
    /// </summary>
    private const string PermissionOnTemplate = "{ad} için izin açıldı: {izin}";
    private const string PermissionOffTemplate = "{ad} için izin kapatıldı: {izin}";
    public const string PermissionSaveFailed = "İzin değişikliği kaydedilemedi.";

    public const string SettingsTab = "Uygulamalar";
    public const string SettingsHeading = "Pusula içinde çalışan uygulamalar";
    public const string SettingsNote = "İsteğe bağlı izinleri buradan açıp kapatabilirsiniz. Değişiklik hemen geçerli olur.";
    public const string SettingsEmpty = "Pusula içinde çalışan kurulu uygulama yok.";
    public const string RequiredNote = "Zorunlu izinler uygulama kurulu kaldıkça açıktır. Kapatmak için uygulamayı kaldırın.";
    public const string ResetData = "Verileri sil";

    /// <summary>
    /// Each helper returns a new string built from an immutable template by ordinal, case-sensitive
    /// Replace. Every occurrence of the token is replaced, and the template comes back unchanged if
    /// the token is absent. Chained Replace calls run in order, so a value inserted by an earlier
    /// call is itself scanned by later calls.
    /// </summary>
    public static string NotInstalledVersion(string version) => NotInstalledVersionTemplate.Replace("{surum}", version, StringComparison.Ordinal);
    /// <summary>
    /// The fraction passes through Percent, which clamps it to 0–1, scales it by 100 and applies
    /// Math.Round with its default round-half-to-even rule. For example, 0.125 gives 12.5, which
    /// rounds to "%12"; 1.7 clamps to "%100"; and -0.2 clamps to "%0".
    /// </summary>
    public static string Downloading(double fraction) => DownloadingTemplate.Replace("{yuzde}", Percent(fraction), StringComparison.Ordinal);
    public static string Installed(string version) => InstalledTemplate.Replace("{surum}", version, StringComparison.Ordinal);
    public static string UpdateAvailable(string version) => UpdateAvailableTemplate.Replace("{surum}", version, StringComparison.Ordinal);
    /// <summary>Onay diyaloğundaki “Verileriniz…” cümlesi izinle çelişmemeli; dış erişim isteyen uygulamada ikinci cümle gösterilir.</summary>
    public static string DataPlaceFor(IEnumerable<string> codes) => codes.Any(ExternalPermissions.Contains) ? DataPlaceWithPermissions : DataPlace;
    /// <summary>
    /// The single-token helpers from here to RemoveTitle differ only in which template and token
    /// they use. None of them validates or trims the inserted name.
    /// </summary>
    public static string InstallTitle(string name) => InstallTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string UpdateTitle(string name) => UpdateTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string UpdateComponentTitle(string name) => UpdateComponentTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// The version is replaced first and the size second, so VersionLine("1.2.0", 1572864) becomes
    /// "Sürüm 1.2.0 · 1,5 MB". The size comes from Size, which uses the tr-TR decimal comma.
    /// </summary>
    public static string VersionLine(string version, long bytes) => VersionLineTemplate.Replace("{surum}", version, StringComparison.Ordinal).Replace("{boyut}", Size(bytes), StringComparison.Ordinal);
    public static string Reason(string reason) => ReasonTemplate.Replace("{gerekce}", reason, StringComparison.Ordinal);
    /// <summary>
    /// The invariant culture keeps the megabyte figure as plain ASCII digits whatever the UI
    /// culture is.
    /// </summary>
    public static string Component(int mb) => ComponentTemplate.Replace("{mb}", mb.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    /// <summary>
    /// The comparison is an exact ordinal match on "node". ComponentLine("node") yields the Node
    /// sentence with 33 MB; "python", "Node" or any other value yields the Python sentence with 25
    /// MB.
    /// </summary>
    public static string ComponentLine(string kind) => kind == "node" ? NodeComponentTemplate.Replace("{mb}", ApproxNodeMb.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) : Component(ApproxPythonMb);
    public static string RemoveTitle(string name) => RemoveTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string DeleteTitle(string name) => DeleteTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string DataDeleted(string name) => DataDeletedTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string InstalledResult(string name) => InstalledResultTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// Updated("Notlar", "2.0") produces "Notlar 2.0 sürümüne güncellendi.", and AutoUpdated
    /// follows the same two-step fill.
    /// </summary>
    public static string Updated(string name, string version) => UpdatedTemplate.Replace("{ad}", name, StringComparison.Ordinal).Replace("{surum}", version, StringComparison.Ordinal);
    public static string AutoUpdated(string name, string version) => AutoUpdatedTemplate.Replace("{ad}", name, StringComparison.Ordinal).Replace("{surum}", version, StringComparison.Ordinal);
    public static string Removed(string name) => RemovedTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string Deleted(string name) => DeletedTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// The code is inserted verbatim, so callers choose its format.
    /// </summary>
    public static string Code(string code) => CodeTemplate.Replace("{kod}", code, StringComparison.Ordinal);
    /// <summary>
    /// The Python and Node progress helpers differ only in template and share the clamping and
    /// rounding of Percent.
    /// </summary>
    public static string PythonDownloading(double fraction) => PythonDownloadingTemplate.Replace("{yuzde}", Percent(fraction), StringComparison.Ordinal);
    public static string NodeDownloading(double fraction) => NodeDownloadingTemplate.Replace("{yuzde}", Percent(fraction), StringComparison.Ordinal);
    public static string NodeUpdateReady(string name) => NodeUpdateReadyTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string NodeUpdateRolledBack(string name) => NodeUpdateRolledBackTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string TabClose(string name) => TabCloseTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// The count is formatted with the invariant culture, so a negative value keeps an ASCII minus
    /// sign.
    /// </summary>
    public static string TooManyRunning(int count) => TooManyRunningTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    public static string BellCount(int count) => BellCountTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    /// <summary>
    /// The name is filled before the count. NoticeLine("Notlar", 3) gives "Notlar: 3 yeni
    /// bildirim".
    /// </summary>
    public static string NoticeLine(string name, int count) => NoticeLineTemplate.Replace("{ad}", name, StringComparison.Ordinal).Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    /// <summary>
    /// The bool selects the template before the name is inserted: true gives the write title and
    /// false gives the read title.
    /// </summary>
    public static string FolderTitle(string name, bool forWrite) => (forWrite ? FolderWriteTitleTemplate : FolderReadTitleTemplate).Replace("{ad}", name, StringComparison.Ordinal);
    public static string FolderWriteConfirmTitle(string name) => FolderWriteConfirmTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// Only the exact value "kilavuz" selects the guide label; any other value, including null,
    /// selects the privacy-notice label. DocumentTitle("Notlar", "kilavuz") gives "Notlar: Kullanım
    /// kılavuzu".
    /// </summary>
    public static string DocumentTitle(string name, string document) => DocumentTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal).Replace("{belge}", document == "kilavuz" ? DocumentGuide : DocumentPrivacy, StringComparison.Ordinal);
    public static string MailSendText(string name) => MailSendTextTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string MailSubject(string subject) => MailSubjectTemplate.Replace("{konu}", subject, StringComparison.Ordinal);
    /// <summary>
    /// The names are joined with a comma and a space in enumeration order. ["a.pdf", "b.xlsx"]
    /// gives "Ekler: a.pdf, b.xlsx", and an empty sequence leaves "Ekler: " with nothing after it.
    /// </summary>
    public static string MailAttachments(IEnumerable<string> names) => MailAttachmentsTemplate.Replace("{ekler}", string.Join(", ", names), StringComparison.Ordinal);
    /// <summary>
    /// The name fills both {ad} occurrences and the count fills {sayi}. MailBulkText("Notlar", 40)
    /// names 40 addresses.
    /// </summary>
    public static string MailBulkText(string name, int count) => MailBulkTextTemplate.Replace("{ad}", name, StringComparison.Ordinal).Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    public static string MailBulkMore(int count) => MailBulkMoreTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    public static string MailBulkButton(int count) => MailBulkButtonTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    /// <summary>
    /// The address is inserted as passed; no format check happens here.
    /// </summary>
    public static string MailTestOk(string address) => FormTestOkTemplate.Replace("{adres}", address, StringComparison.Ordinal);

    /// <summary>E-posta hesabı ekranının metin anahtarları; kitin posta alanı bu adlarla okur.</summary>
    public static IReadOnlyDictionary<string, string> MailFormKitTexts() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["gonderen"] = FormSender, ["kullanici_adi_notu"] = FormUserNote, ["saglayici"] = FormProvider,
        ["gelismis"] = FormAdvanced, ["sunucu"] = FormHost, ["kapi"] = FormPort, ["guvenlik"] = FormSecurity,
        ["guvenlik_secenekleri.ssl"] = FormSsl, ["guvenlik_secenekleri.starttls"] = FormStartTls,
        ["uygulama_sifresi"] = FormAppPassword, ["uygulama_sifresi_notu"] = FormAppPasswordNote,
        ["uygulama_sifresi_baglantisi"] = FormAppPasswordLink, ["sifre_kayitli"] = FormPasswordKept,
        ["deneme_gonder"] = FormTest, ["gonderiliyor"] = FormSending, ["deneme_basarili"] = FormTestOkTemplate,
        ["deneme_basarisiz"] = FormTestFailed, ["kimlik_hatasi"] = FormAuthHint, ["gonderilemedi"] = FormSendFailed,
        ["kaydet"] = FormSave, ["gonderen_bos"] = FormSenderEmpty, ["sunucu_bos"] = FormHostEmpty,
        ["kapi_gecersiz"] = FormPortInvalid, ["sifre_bos"] = FormPasswordEmpty,
    };

    /// <summary>
    /// ImportSupport is a computed property, so each read rebuilds the string from the template and
    /// the two fixed contact values. It takes no input.
    /// </summary>
    public static string ImportSupport => ImportSupportTemplate.Replace("{eposta}", "destek@bravivo.example", StringComparison.Ordinal).Replace("{telefon}", "0 (555) 000 00 00", StringComparison.Ordinal);

    /// <summary>
    /// This maps each recognised import status code to its sentence. Matching is exact and
    /// case-sensitive. A null or unrecognised code reaches the discard arm and returns StartFailed.
    /// </summary>
    public static string ImportMessage(string code) => code switch
    {
        "GOC_VAZGECILDI" => ImportDeclined,
        "GOC_BEKLIYOR" => ImportPending,
        "GOC_ERTELENDI" => ImportDeferred,
        "GOC_KOPYALANAMADI" => ImportCopyFailed,
        "GOC_DOGRULANAMADI" => ImportUnverified,
        _ => StartFailed,
    };

    /// <summary>
    /// Any stage other than exactly "kopya" returns ImportPreparing and ignores the fraction.
    /// ImportProgress("kopya", 0.5) returns "Veriler kopyalanıyor · %50".
    /// </summary>
    public static string ImportProgress(string stage, double fraction) =>
        stage == "kopya" ? ImportCopyingTemplate.Replace("{yuzde}", Percent(fraction), StringComparison.Ordinal) : ImportPreparing;

    /// <summary>
    /// The count is formatted with the invariant culture, so RemovalMirror(12) reads "…yedekleri de
    /// sil (12 dosya)".
    /// </summary>
    public static string RemovalMirror(int count) =>
        RemovalMirrorTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// RemovalLeftovers below builds a two-slot array that holds RemovalMailFailed when
    /// MailAccountFailed is set and this text when MirrorLeft is above zero. OfType drops the null
    /// slots and the rest are joined with a space. With the mail flag set and MirrorLeft 3, the
    /// result is "E-posta hesabı silinemedi. Belgeler'deki 3 yedek silinemedi."; with neither, it
    /// is an empty string.
    /// </summary>
    public static string RemovalMirrorLeft(int count) =>
        RemovalMirrorLeftTemplate.Replace("{sayi}", count.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>Silme sonucunun bildiri metnine sığan parçası: e-posta hesabı ya da otomatik yedekler tam silinemediyse.</summary>
    public static string RemovalLeftovers(PluginRemovalExtras extras) =>
        string.Join(" ", new[] { extras.MailAccountFailed ? RemovalMailFailed : null, extras.MirrorLeft > 0 ? RemovalMirrorLeft(extras.MirrorLeft) : null }.OfType<string>());

    /// <summary>
    /// ResetTitle and ResetDone each fill only {ad}.
    /// </summary>
    public static string ResetTitle(string name) => ResetTitleTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    public static string ResetDone(string name) => ResetDoneTemplate.Replace("{ad}", name, StringComparison.Ordinal);
    /// <summary>
    /// The description is looked up by ordinal key in Permissions, and a code missing from that
    /// table is shown as the raw code. PermissionChanged("Notlar", "klasor.oku", true) ends with
    /// "izin açıldı: Sizin seçtiğiniz klasördeki dosyaları okuyabilir. Başka klasöre dokunamaz."
    /// </summary>
    public static string PermissionChanged(string name, string code, bool on) => (on ? PermissionOnTemplate : PermissionOffTemplate)
        .Replace("{ad}", name, StringComparison.Ordinal)
        .Replace("{izin}", Permissions.TryGetValue(code, out var path) ? path : code, StringComparison.Ordinal);

    /// <summary>İlerlemeyi 0–1 aralığına sıkıştırıp tam sayı yüzdeye çevirir.</summary>
    private static string Percent(double fraction) => Math.Round(Math.Clamp(fraction, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Below 1 MiB the size is given in whole KB, rounded up and never less than 1: 0 gives "1 KB"
    /// and 1500 gives "2 KB". From 1048576 bytes upward, the size is given in MB with at most one
    /// decimal and the tr-TR comma, so 1048576 gives "1 MB" and 1572864 gives "1,5 MB".
    /// </summary>
    public static string Size(long bytes) => bytes < 1024 * 1024
        ? Math.Max(1, (long)Math.Ceiling(bytes / 1024.0)).ToString(CultureInfo.InvariantCulture) + " KB"
        : (bytes / 1048576.0).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR")) + " MB";

    /// <summary>Uygulamalar sayfalarının metin anahtarları; sayfa kiti metinleri bu adlarla okur.</summary>
    public static IReadOnlyDictionary<string, string> KitTexts() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["menu_grubu"] = NavGroup,
        ["liste_alinamadi"] = CatalogFailed,
        ["liste_eski"] = CatalogExpired,
        ["liste_yenile"] = CatalogRetry,
        ["liste_aliniyor"] = CatalogLoading,
        ["liste_okunmadi"] = CatalogNotRead,
        ["liste_al"] = CatalogRead,
        ["acilis.kutu"] = OpeningBox,
        ["acilis.ayri_pencere"] = OpeningSeparateWindow,
        ["yayimlanmadi"] = NotPublished,
        ["ayri_kurulum"] = SeparateInstall,
        ["durumlar.okunamadi"] = StatusUnreadable,
        ["onay.veri_yeri_izinli"] = DataPlaceWithPermissions,
        ["durumlar.kaldiriliyor"] = Removing,
        ["durumlar.kurulu_degil_surum"] = NotInstalledVersionTemplate,
        ["durumlar.veri_kaldi"] = DataKept,
        ["eylemler.verileri_sil"] = DeleteData,
        ["eylemler.eklentilere_git"] = GoToApps,
        ["sonuclar.geri_alindi"] = RolledBack,
        ["sonuclar.geri_alinamadi"] = RollbackFailed,
        ["sonuclar.goc_sonrasi"] = KeptAfterMigration,
        ["sonuclar.veri_silindi"] = DataDeletedTemplate,
        ["sayfa.durdu"] = PageStopped,
        ["klasor.okuma_basligi"] = FolderReadTitleTemplate,
        ["klasor.yazma_basligi"] = FolderWriteTitleTemplate,
        ["klasor.yazma_onay_baslik"] = FolderWriteConfirmTitleTemplate,
        ["klasor.yazma_onay_metin"] = FolderWriteConfirmMessage,
        ["klasor.yazma_onay_dugme"] = FolderWriteConfirm,
        ["yazdirma.baslik"] = PrintPreviewTitle,
        ["yazdirma.pdf"] = PrintPdf,
        ["yazdirma.yazdir"] = PrintPrint,
        ["yazdirma.kapat"] = PrintClose,
        ["yazdirma.yazici_yok"] = PrintNoPrinter,
        ["yazdirma.pdf_kaydedilemedi"] = PrintPdfFailed,
        ["yazdirma.yazdirilamadi"] = PrintFailed,
        ["belge.aydinlatma"] = DocumentPrivacy,
        ["belge.kilavuz"] = DocumentGuide,
        ["belge.baslik"] = DocumentTitleTemplate,
        ["baglanti_kapali"] = ExternalLinkOff,
        ["eposta.hesap_baslik"] = MailAccountTitle,
        ["eposta.hesap_notu"] = MailAccountNote,
        ["eposta.bekleyen"] = MailPending,
        ["eposta.kapi_izinli"] = MailPortAllowed,
        ["eposta.sifre_yeniden"] = MailPasswordAgain,
        ["eposta.gonder_baslik"] = MailSendTitle,
        ["eposta.gonder_metin"] = MailSendTextTemplate,
        ["eposta.konu"] = MailSubjectTemplate,
        ["eposta.ekler"] = MailAttachmentsTemplate,
        ["eposta.gonder"] = MailSend,
        ["eposta.toplu_baslik"] = MailBulkTitle,
        ["eposta.toplu_metin"] = MailBulkTextTemplate,
        ["eposta.toplu_daha"] = MailBulkMoreTemplate,
        ["eposta.toplu_dugme"] = MailBulkButtonTemplate,
        ["eposta.sil_baslik"] = MailDeleteTitle,
        ["eposta.sil_metin"] = MailDeleteText,
        ["eposta.sil_onay"] = MailDeleteConfirm,
        ["eposta.deneme_konu"] = MailTestSubject,
        ["eposta.deneme_metin"] = MailTestText,
        ["eposta.hesap_kaydedilemedi"] = MailSaveFailed,
        ["eposta.gonderen_adi"] = FormSenderName,
        ["goc.baslik"] = ImportTitle,
        ["goc.soru"] = ImportQuestion,
        ["goc.kopyala"] = ImportCopy,
        ["goc.bos"] = ImportEmpty,
        ["goc.bos_baslik"] = ImportEmptyTitle,
        ["goc.bos_onay"] = ImportEmptyConfirm,
        ["goc.vazgecildi"] = ImportDeclined,
        ["goc.bekliyor"] = ImportPending,
        ["goc.ertelendi"] = ImportDeferred,
        ["goc.kopyalanamadi"] = ImportCopyFailed,
        ["goc.dogrulanamadi"] = ImportUnverified,
        ["goc.destek"] = ImportSupportTemplate,
        ["goc.kopyalaniyor"] = ImportCopyingTemplate,
        ["goc.hazirlaniyor"] = ImportPreparing,
        ["veri_silme.eposta"] = RemovalMail,
        ["veri_silme.eposta_notu"] = RemovalMailNote,
        ["veri_silme.eposta_kalir"] = RemovalMailKept,
        ["veri_silme.yedek"] = RemovalMirrorTemplate,
        ["veri_silme.yedek_notu"] = RemovalMirrorNote,
        ["veri_silme.yedek_kalir"] = RemovalMirrorKept,
        ["veri_silme.eposta_silinemedi"] = RemovalMailFailed,
        ["veri_silme.yedek_silinemedi"] = RemovalMirrorLeftTemplate,
        ["durumlar.kurulu_degil"] = NotInstalled,
        ["durumlar.indiriliyor"] = DownloadingTemplate,
        ["durumlar.dogrulaniyor"] = Verifying,
        ["durumlar.kuruluyor"] = Installing,
        ["durumlar.kurulu"] = InstalledTemplate,
        ["durumlar.guncelleme_var"] = UpdateAvailableTemplate,
        ["durumlar.baslatiliyor"] = Starting,
        ["durumlar.calisiyor"] = Running,
        ["durumlar.durdu"] = Stopped,
        ["durumlar.yanit_vermiyor"] = NotResponding,
        ["durumlar.yayindan_kaldirildi"] = Withdrawn,
        ["durumlar.guncelleme_gerekli"] = UpdateRequired,
        ["durumlar.kapatildi"] = Closed,
        ["eylemler.kur"] = Install,
        ["eylemler.ac"] = Open,
        ["eylemler.guncelle"] = Update,
        ["eylemler.kaldir"] = Remove,
        ["eylemler.kaldir_ve_sil"] = RemoveAndDelete,
        ["eylemler.tekrar_dene"] = Retry,
        ["eylemler.vazgec"] = Cancel,
        ["onay.baslik_kur"] = InstallTitleTemplate,
        ["onay.baslik_guncelle"] = UpdateTitleTemplate,
        ["onay.baslik_guncelle_bilesen"] = UpdateComponentTitleTemplate,
        ["onay.surum_satiri"] = VersionLineTemplate,
        ["onay.yayinci"] = Publisher,
        ["onay.izinler_baslik"] = PermissionsHeading,
        ["onay.zorunlu"] = Required,
        ["onay.yeni"] = New,
        ["onay.gerekce"] = ReasonTemplate,
        ["onay.bilesen"] = ComponentTemplate,
        ["onay.veri_yeri"] = DataPlace,
        ["onay.arka_plan"] = Background,
        ["onay.aydinlatma_okunamadi"] = NoticeUnreadable,
        ["ayarlar.sekme"] = SettingsTab,
        ["ayarlar.baslik"] = SettingsHeading,
        ["ayarlar.aciklama"] = SettingsNote,
        ["ayarlar.bos"] = SettingsEmpty,
        ["ayarlar.zorunlu_not"] = RequiredNote,
        ["ayarlar.verileri_sil"] = ResetData,
        ["ayarlar.verileri_sil_baslik"] = ResetTitleTemplate,
        ["ayarlar.verileri_sil_metin"] = ResetMessage,
        ["ayarlar.verileri_silindi"] = ResetDoneTemplate,
        ["ayarlar.verileri_silinemedi"] = ResetFailed,
        ["ayarlar.izin_acildi"] = PermissionOnTemplate,
        ["ayarlar.izin_kapatildi"] = PermissionOffTemplate,
        ["ayarlar.izin_kaydedilemedi"] = PermissionSaveFailed,
        ["onay.aydinlatma"] = NoticeLink,
        ["onay.kur"] = ConsentInstall,
        ["onay.guncelle"] = ConsentUpdate,
        ["onay.vazgec"] = ConsentCancel,
        ["izinler.bildirim.goster"] = Permissions["bildirim.goster"],
        ["izinler.klasor.oku"] = Permissions["klasor.oku"],
        ["izinler.klasor.yaz"] = Permissions["klasor.yaz"],
        ["izinler.dosya.ice_al"] = Permissions["dosya.ice_al"],
        ["izinler.dosya.disa_ver"] = Permissions["dosya.disa_ver"],
        ["izinler.arkaplan.calis"] = Permissions["arkaplan.calis"],
        ["izinler.belge.yazdir"] = Permissions["belge.yazdir"],
        ["izinler.gizli.sakla"] = Permissions["gizli.sakla"],
        ["izinler.yedek.buyuk"] = Permissions["yedek.buyuk"],
        ["izinler.yedek.klasor"] = Permissions["yedek.klasor"],
        ["izinler.baglanti.ac"] = Permissions["baglanti.ac"],
        ["izinler.eposta.gonder"] = Permissions["eposta.gonder"],
        ["kaldirma.baslik"] = RemoveTitleTemplate,
        ["kaldirma.metin"] = RemoveMessage,
        ["kaldirma.onay"] = RemoveConfirm,
        ["kaldirma.sil_baslik"] = DeleteTitleTemplate,
        ["kaldirma.sil_metin"] = DeleteMessage,
        ["kaldirma.sil_onay"] = DeleteConfirm,
        ["kaldirma.bagimlisi_var"] = HasDependents,
        ["sonuclar.kuruldu"] = InstalledResultTemplate,
        ["sonuclar.guncellendi"] = UpdatedTemplate,
        ["sonuclar.kendiliginden_guncellendi"] = AutoUpdatedTemplate,
        ["sonuclar.kaldirildi"] = RemovedTemplate,
        ["sonuclar.silindi"] = DeletedTemplate,
        ["sonuclar.kurulamadi"] = InstallFailed,
        ["sonuclar.kaldirilamadi"] = RemoveFailed,
        ["sonuclar.acilamadi"] = StartFailed,
        ["sonuclar.butunluk"] = IntegrityFailed,
        ["sonuclar.kod"] = CodeTemplate,
        ["bilesen.python_indiriliyor"] = PythonDownloadingTemplate,
        ["bilesen.python_kuruluyor"] = PythonInstalling,
        ["bilesen.python_kurulamadi"] = PythonFailed,
        ["onay.bilesen_node"] = NodeComponentTemplate,
        ["bilesen.node_indiriliyor"] = NodeDownloadingTemplate,
        ["bilesen.node_kuruluyor"] = NodeInstalling,
        ["bilesen.node_kurulamadi"] = NodeFailed,
        ["bilesen.guncelleme_hazir"] = NodeUpdateReadyTemplate,
        ["bilesen.yeniden_baslat"] = RestartNow,
        ["bilesen.guncelleme_geri_kaldi"] = NodeUpdateRolledBackTemplate,
        ["sayfa.baslatiliyor"] = PageStarting,
        ["sayfa.webview_yok"] = WebViewMissing,
        ["sekmeler.pusula"] = TabPusula,
        ["sekmeler.kapat"] = TabCloseTemplate,
        ["sekmeler.onceki"] = TabPrevious,
        ["sekmeler.sonraki"] = TabNext,
        ["sekmeler.uyuyor"] = TabSleeping,
        ["sekmeler.sayfa_dustu"] = TabPageDropped,
        ["sekmeler.durdu_ipucu"] = TabStoppedHint,
        ["sekmeler.yanit_yok"] = Unresponsive,
        ["sekmeler.yeniden_acildi"] = PageReopened,
        ["sekmeler.gorunum_durdu"] = ViewStopped,
        ["sekmeler.islem_suruyor"] = PageBusy,
        ["sekmeler.cok_fazla"] = TooManyRunningTemplate,
        ["sekmeler.cok_fazla_not"] = TooManyNote,
        ["sekmeler.zil"] = Bell,
        ["sekmeler.zil_sayi"] = BellCountTemplate,
        ["sekmeler.zil_bos"] = BellEmpty,
        ["sekmeler.zil_satir"] = NoticeLineTemplate,
        ["sekmeler.zil_temizle"] = BellClear,
        ["sekmeler.kirli_baslik"] = DirtyTabTitle,
        ["sekmeler.kirli_metin"] = DirtyTabMessage,
        ["sekmeler.kirli_onay"] = DirtyTabConfirm,
    };

    /// <summary>Dışarı veri gönderebilen ya da bilgisayara dosya yazabilen izinler; biri istenirse onaydaki veri yeri cümlesi değişir.</summary>
    public static readonly IReadOnlySet<string> ExternalPermissions = new HashSet<string>(StringComparer.Ordinal)
    { "eposta.gonder", "baglanti.ac", "yedek.klasor", "yedek.buyuk", "klasor.yaz", "dosya.disa_ver", "belge.yazdir" };

    /// <summary>
    /// This table maps permission codes to their user-facing descriptions. KitTexts indexes it
    /// directly for each of the twelve codes, so removing or renaming a key here makes KitTexts
    /// throw KeyNotFoundException. Indexer-style initializers overwrite rather than throw, so a
    /// repeated key keeps its last value. This applies to the kit dictionaries too.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Permissions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["bildirim.goster"] = "Pusula'nın bildirim ziline sayı ve sabit metin yazabilir.",
        ["klasor.oku"] = "Sizin seçtiğiniz klasördeki dosyaları okuyabilir. Başka klasöre dokunamaz.",
        ["klasor.yaz"] = "Sizin seçtiğiniz klasöre yeni dosya yazabilir. Var olan dosyayı değiştirmez.",
        ["dosya.ice_al"] = "Sizin seçtiğiniz tek dosyayı okuyabilir.",
        ["dosya.disa_ver"] = "Sizin “Farklı kaydet” ile seçtiğiniz yere tek dosya yazabilir.",
        ["arkaplan.calis"] = "Pusula açıkken siz sayfasını kapatsanız da çalışmayı sürdürür.",
        ["belge.yazdir"] = "Belgelerini PDF'e çevirebilir, sizin seçtiğiniz yere kaydedip açabilir ve yazdırma önizlemesini gösterebilir.",
        ["gizli.sakla"] = "Kendi kayıtlarını şifrelemek için Pusula'nın bu bilgisayarda sakladığı bir anahtarı kullanabilir.",
        ["yedek.buyuk"] = "Yedek dosyasını sizin “Farklı kaydet” ile seçtiğiniz yere yazabilir ve sizin seçtiğiniz yedeği okuyabilir.",
        ["yedek.klasor"] = "Otomatik yedeklerinin bir kopyasını Belgeler klasöründeki yedek klasörüne ekleyebilir ve bu klasörü açabilir. Eski kopyaları Pusula temizler.",
        ["baglanti.ac"] = "Sizin tıkladığınız WhatsApp, e-posta ve telefon bağlantılarını ve bravivo.example sayfalarını açabilir.",
        ["eposta.gonder"] = "Pusula'da ayarladığınız e-posta hesabıyla sizin onayladığınız alıcılara e-posta gönderebilir. Hesap parolasını göremez.",
    };

    /// <summary>
    /// Each pair holds a key combination and the description shown next to it in the tab shortcut
    /// list, in display order.
    /// </summary>
    public static readonly IReadOnlyList<(string Keys, string Does)> TabShortcuts = new[]
    {
        ("Ctrl+Tab", "Sonraki sekme"),
        ("Ctrl+Shift+Tab", "Önceki sekme"),
        ("Ctrl+W", "Sekmeyi kapatır"),
        ("Esc", "Bildirim bölmesini kapatır"),
    };
}
