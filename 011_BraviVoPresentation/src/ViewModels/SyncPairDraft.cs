/*
 * Holds one source/target pair being edited in the sync wizard, along with its sync mode, cloud
 * state and the result lines of a path probe. Editing either path clears earlier probe lines and
 * asks the owning wizard to clear its errors. A change of target also reruns cloud detection
 * through the coordinator's host. The browse, probe and remove commands all act through the wizard
 * passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels
{
    /// <summary>One editable pair in the new-task wizard.</summary>
    public sealed class SyncPairDraft : ObservableObject
    {
        private readonly SyncWizardViewModel _wizard;
        private EsitlemeKipi _mode;
        private bool _markedCloud;

        public SyncPairDraft(SyncWizardViewModel wizard, Guid id, string source, string target, EsitlemeKipi mode)
        {
            _wizard = wizard;
            Id = id;
            // Backing fields are set directly so that no change notices fire and Changed, which
            // would clear the wizard's errors, does not run during construction.
            _source = source;
            _target = target;
            _mode = mode;
            // A blank target gets SyncCloudInfo.None without calling the host.
            _detected = string.IsNullOrWhiteSpace(target) ? SyncCloudInfo.None : wizard.Coordinator.Host.DetectCloud(target);
            BrowseSourceCommand = new RelayCommand(() => Browse(true));
            BrowseTargetCommand = new RelayCommand(() => Browse(false));
            ProbeCommand = new RelayCommand(RunProbe);
            // Remove is enabled only while the wizard holds more than one pair, so this command
            // cannot remove the last pair.
            RemoveCommand = new RelayCommand(() => wizard.RemovePair(this), () => wizard.Pairs.Count > 1);
        }

        public Guid Id { get; }
        private string _source = "";
        public string Source
        {
            get => _source;
            set { if (SetProperty(ref _source, value)) { Changed(); } }
        }

        private string _target = "";
        public string Target
        {
            get => _target;
            set
            {
                if (!SetProperty(ref _target, value))
                {
                    return;
                }
                // Detection reruns only when SetProperty reports a real change. The host gets the
                // trimmed path, and a blank target falls back to None.
                _detected = string.IsNullOrWhiteSpace(value) ? SyncCloudInfo.None : _wizard.Coordinator.Host.DetectCloud(value.Trim());
                // These three properties are derived from _detected and raise no notice of their
                // own, so the setter raises them here.
                OnPropertyChanged(nameof(CloudNote));
                OnPropertyChanged(nameof(CloudDetected));
                OnPropertyChanged(nameof(CloudUnsure));
                Changed();
            }
        }

        public EsitlemeKipi Mode
        {
            get => _mode;
            set { if (SetProperty(ref _mode, value)) { OnPropertyChanged(nameof(ModeText)); } }
        }
        public int ModeIndex
        {
            get => (int)_mode;
            // Out-of-range indexes are clamped before the cast, so 5 becomes 2 and -1 becomes 0.
            // Going through Mode means the ModeText notice still fires.
            set => Mode = (EsitlemeKipi)Math.Clamp(value, 0, 2);
        }
        public string ModeText => SyncTexts.ModeName(_mode);

        public bool MarkedCloud
        {
            get => _markedCloud;
            set
            {
                if (SetProperty(ref _markedCloud, value))
                {
                    // Marking only changes CloudNote and CloudUnsure, because CloudDetected
                    // reflects detection alone.
                    OnPropertyChanged(nameof(CloudNote));
                    OnPropertyChanged(nameof(CloudUnsure));
                }
            }
        }
        private SyncCloudInfo _detected = SyncCloudInfo.None;
        public bool CloudDetected => _detected.InCloud;
        /// <summary>
        /// Detection takes precedence over the user's mark. If nothing is detected but the pair is
        /// marked, the result is new SyncCloudInfo(true, null).
        /// </summary>
        public SyncCloudInfo Cloud => _detected.InCloud ? _detected : (_markedCloud ? new SyncCloudInfo(true, null) : SyncCloudInfo.None);
        public string CloudNote => Cloud.InCloud ? "Bu hedef bir bulut hizmetiyle eşitleniyor görünüyor; devam ederken uyarı gösterilir." : "";
        /// <summary>
        /// True only for a non-blank target that is neither detected nor marked as cloud.
        /// </summary>
        public bool CloudUnsure => !string.IsNullOrWhiteSpace(_target) && !_detected.InCloud && !_markedCloud;

        private IReadOnlyList<string> _probe = Array.Empty<string>();
        public IReadOnlyList<string> ProbeLines
        {
            get => _probe;
            // HasProbe depends on the list's count, so it is raised together with ProbeLines.
            private set { _probe = value; OnPropertyChanged(nameof(ProbeLines)); OnPropertyChanged(nameof(HasProbe)); }
        }
        public bool HasProbe => _probe.Count > 0;

        public ICommand BrowseSourceCommand { get; }
        public ICommand BrowseTargetCommand { get; }
        public ICommand ProbeCommand { get; }
        public RelayCommand RemoveCommand { get; }

        private void Changed()
        {
            // The old probe lines describe the previous paths, so they are dropped.
            ProbeLines = Array.Empty<string>();
            _wizard.ClearErrors();
        }

        private void Browse(bool source)
        {
            string chosen = _wizard.Coordinator.Host.PickFolder(source ? "Kaynak klasör (kopyalanacak)" : "Hedef klasör (kopyanın konacağı yer)");
            // A blank pick leaves the path unchanged. A non-blank pick is assigned through the
            // property so that detection and Changed run.
            if (string.IsNullOrWhiteSpace(chosen))
            {
                return;
            }
            if (source)
            {
                Source = chosen;
            }
            else
            {
                Target = chosen;
            }
        }

        private void RunProbe()
        {
            ISyncSystem host = _wizard.Coordinator.Host;
            var lines = new List<string>();
            // A blank source is not probed at all. src stays null, the pattern fails, and the line
            // reports that the source is unreadable.
            SyncPathProbe? src = string.IsNullOrWhiteSpace(_source) ? null : host.Probe(_source.Trim(), false);
            lines.Add(src is { Exists: true, Readable: true } ? "Kaynak okunabiliyor" : "Kaynak okunamıyor");
            if (string.IsNullOrWhiteSpace(_target))
            {
                lines.Add("Hedefe yazılamıyor");
            }
            else
            {
                // A non-cloud target counts as consented without asking the wizard.
                bool consent = !Cloud.InCloud || _wizard.HasConsentOnRecord(this);
                SyncPathProbe t = host.Probe(_target.Trim(), consent);
                // A cloud target is write-tested only once this pair's consent is on record;
                // until then the line says the write was not tried.
                if (t.WriteTried)
                {
                    lines.Add(t.Writable ? "Hedef yazılabiliyor" : "Hedefe yazılamıyor");
                }
                else
                {
                    // When no write was tried, a missing target still reports as not writable.
                    // Only an existing one gets the "not tried" note.
                    lines.Add(t.Exists
                        ? "Hedefin yazılabilirliği denenmedi. Yazma denemesi, bulut uyarısını onayladıktan sonra yapılır."
                        : "Hedefe yazılamıyor");
                }
                // The free-space line is added only when the probe returned a value.
                if (t.FreeBytes is { } free)
                {
                    lines.Add(SyncTexts.ProbeFree(free));
                }
            }
            // The list is assigned once at the end, so the bindings see a single change.
            ProbeLines = lines;
        }
    }
}
