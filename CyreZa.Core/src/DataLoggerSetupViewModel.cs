/*
 * Edits which firmware channels the device's data logger records and at what rate, and estimates
 * the resulting data rate. LoadChannels reads the DataLoggingConfig variable into two sets, logged
 * and available. Each set is kept as an id dictionary plus an observable collection behind a
 * filtered, id-sorted view. AddChannels, RemoveChannels and ClearChannels move entries between the
 * sets, and each of them, like every ChannelDataChanged event, reruns UpdateSummary. Nothing
 * reaches the variable until OnButtonOk writes the logged set back, and OnLoaded must run before
 * the lists hold anything.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace CyreZa.Core
{
    public class DataLoggerSetupViewModel : BindableBase
    {
        /// <summary>
        /// Added once for each rate that has at least one logged channel, on top of the per-channel
        /// sample sizes, when UpdateSummary estimates throughput.
        /// </summary>
        private const int SAMPLE_HEADER_SIZE = 24;

        private IValvarioDevice _device;
        /// <summary>
        /// Null when the device has no firmware or no variable named DataLoggingConfig of this
        /// type; CanEditChannels and OnButtonOk both depend on that.
        /// </summary>
        private VariableLoggingConfig _varLoggingConfig;

        private string _availableChannelsFilter;
        private string _loggedChannelsFilter;
        private string _ratesSummaryText;
        private string _throughputSummaryText;

        /// <summary>
        /// Each dictionary mirrors the collection below it, so membership checks by id need no
        /// scan, and every move updates both. An id sits in at most one of the available and logged
        /// sets, because each move takes it out of one side as it adds it to the other.
        /// </summary>
        private readonly Dictionary<int, LoggedChannelInfo> _availableChannelsById;
        private readonly ObservableCollection<LoggedChannelInfo> _availableChannels;
        /// <summary>
        /// Filtering and sorting happen in this view, so the underlying collection keeps its items
        /// whatever filter text is typed.
        /// </summary>
        private readonly ICollectionView _availableChannelsView;
        private readonly Dictionary<int, LoggedChannelInfo> _loggedChannelsById;
        private readonly ObservableCollection<LoggedChannelInfo> _loggedChannels;
        private readonly ICollectionView _loggedChannelsView;

        private LoggedChannelInfo _selectedAvailableChannel;
        private LoggedChannelInfo _selectedLoggedChannel;

        public bool CanEditChannels => _varLoggingConfig != null;
        public bool CanAddChannels => _selectedAvailableChannel != null;
        public bool CanRemoveChannels => _selectedLoggedChannel != null;
        public bool CanClearChannels => _loggedChannels.Count > 0;

        public string AvailableChannelsFilter
        {
            get => _availableChannelsFilter;
            set
            {
                if (SetProperty(ref _availableChannelsFilter, value))
                {
                    // The filter predicate reads the field on each call, so the view must be
                    // refreshed for new text to take effect.
                    _availableChannelsView.Refresh();
                }
            }
        }

        public ICollectionView AvailableChannels => _availableChannelsView;

        public LoggedChannelInfo SelectedAvailableChannel
        {
            get => _selectedAvailableChannel;
            set
            {
                if (SetProperty(ref _selectedAvailableChannel, value))
                {
                    RaisePropertyChanged(nameof(CanAddChannels));
                }
            }
        }

        public string LoggedChannelsFilter
        {
            get => _loggedChannelsFilter;
            set
            {
                if (SetProperty(ref _loggedChannelsFilter, value))
                {
                    _loggedChannelsView.Refresh();
                }
            }
        }

        public ICollectionView LoggedChannels => _loggedChannelsView;

        public LoggedChannelInfo SelectedLoggedChannel
        {
            get => _selectedLoggedChannel;
            set
            {
                if (SetProperty(ref _selectedLoggedChannel, value))
                {
                    RaisePropertyChanged(nameof(CanRemoveChannels));
                }
            }
        }

        public string AddChannelsTooltip => StringsGeneral.AddChannels;
        public string RemoveChannelsTooltip => StringsGeneral.RemoveChannels;

        public string RatesSummaryText
        {
            get => _ratesSummaryText;
            set => SetProperty(ref _ratesSummaryText, value);
        }

        public string ThroughputSummaryText
        {
            get => _throughputSummaryText;
            set => SetProperty(ref _throughputSummaryText, value);
        }

        public DelegateCommand<object> CommandAddChannels { get; }
        public DelegateCommand<object> CommandRemoveChannels { get; }
        public DelegateCommand CommandClearAllChannels { get; }

        public DataLoggerSetupViewModel(IValvarioDevice device)
        {
            _device = device;
            // The `as` cast yields null if the variable is missing or of another type, and the
            // null-conditional yields null when the device has no firmware.
            _varLoggingConfig = _device.ValvarioFirmware?.FindVariableByName("DataLoggingConfig") as VariableLoggingConfig;

            _availableChannelsById = new Dictionary<int, LoggedChannelInfo>();
            _availableChannels = new ObservableCollection<LoggedChannelInfo>();
            // GetDefaultView returns the collection's default view, so the filter and sort set
            // here apply to whatever binds to it.
            _availableChannelsView = CollectionViewSource.GetDefaultView(_availableChannels);
            _availableChannelsView.Filter = FilterAvailableChannel;
            // Sorting on the ChannelId property keeps each list in ascending id order, whatever
            // order items are added in.
            _availableChannelsView.SortDescriptions.Add(new SortDescription("ChannelId", ListSortDirection.Ascending));

            _loggedChannelsById = new Dictionary<int, LoggedChannelInfo>();
            _loggedChannels = new ObservableCollection<LoggedChannelInfo>();
            _loggedChannelsView = CollectionViewSource.GetDefaultView(_loggedChannels);
            _loggedChannelsView.Filter = FilterLoggedChannel;
            _loggedChannelsView.SortDescriptions.Add(new SortDescription("ChannelId", ListSortDirection.Ascending));

            _availableChannelsFilter = "";
            _loggedChannelsFilter = "";

            CommandAddChannels = new DelegateCommand<object>(AddChannels);
            CommandRemoveChannels = new DelegateCommand<object>(RemoveChannels);
            CommandClearAllChannels = new DelegateCommand(ClearChannels);
        }

        private bool FilterAvailableChannel(object obj)
        {
            // Items that aren't LoggedChannelInfo are hidden; otherwise an item is hidden only
            // when the filter text passes HasData and the channel name doesn't contain it,
            // ignoring case.
            if (obj is not LoggedChannelInfo channelInfo)
                return false;

            if (_availableChannelsFilter.HasData() && !channelInfo.ChannelName.CaseInsensitiveContains(_availableChannelsFilter))
                return false;

            return true;
        }

        private bool FilterLoggedChannel(object obj)
        {
            if (obj is not LoggedChannelInfo channelInfo)
                return false;

            if (_loggedChannelsFilter.HasData() && !channelInfo.ChannelName.CaseInsensitiveContains(_loggedChannelsFilter))
                return false;

            return true;
        }

        private void LoadChannels()
        {
            // All four containers are cleared first, so a repeated load rebuilds from the config
            // instead of adding duplicates.
            _availableChannelsById.Clear();
            _availableChannels.Clear();
            _loggedChannelsById.Clear();
            _loggedChannels.Clear();

            var firmware = _device.ValvarioFirmware;

            // With no firmware or config both lists stay empty, and the empty-name notification
            // still makes bindings reread every property.
            if (firmware == null || _varLoggingConfig == null)
            {
                RaisePropertyChanged(string.Empty);
                return;
            }

            // DataSetCounts gives how many consecutive entries of ChannelIds belong to each rate,
            // in rate-index order. Example: counts {2, 1} and ids {5, 7, 9, 0} give ids 5 and 7 at
            // rate index 0 and id 9 at rate index 1; the zero then ends the walk.
            var counts = _varLoggingConfig.DataSetCounts;
            var ids = _varLoggingConfig.ChannelIds;
            int idIndex = 0;
            bool sentinel = false;

            for (int rateIndex = 0; rateIndex < counts.Length; rateIndex++)
            {
                // The walk stops at the first zero id or at the end of ChannelIds, whichever comes
                // first, even if the counts promise more entries.
                if (sentinel || idIndex >= ids.Length)
                    break;

                int countForRate = counts[rateIndex];
                for (int slot = 0; slot < countForRate; slot++)
                {
                    if (idIndex >= ids.Length)
                        break;

                    var channelId = ids[idIndex];

                    if (channelId == 0)
                    {
                        sentinel = true;
                        break;
                    }

                    // An id with no matching runtime is dropped, but idIndex still advances below,
                    // so later ids keep their rate group.
                    var runtime = firmware.Runtimes.GetRuntime(channelId);
                    if (runtime != null)
                    {
                        // The rate comes from the count's position, not from the id entry:
                        // position 1 becomes (LoggingRates)1.
                        LoggingRates loggingRate = (LoggingRates)rateIndex;
                        var channelInfo = new LoggedChannelInfo(channelId, loggingRate);
                        // Dictionary.Add throws if the config lists the same id twice.
                        _loggedChannelsById.Add(channelId, channelInfo);
                        _loggedChannels.Add(channelInfo);
                    }
                    idIndex++;
                }
            }

            var runtimeChannels = firmware.Runtimes.Runtimes;

            // Every runtime not already logged becomes available at Rate25Hz, and that rate stays
            // with the object if it is later added.
            foreach (var runtime in runtimeChannels)
            {
                if (!_loggedChannelsById.ContainsKey(runtime.ID))
                {
                    LoggingRates rate = LoggingRates.Rate25Hz;
                    var channelInfo = new LoggedChannelInfo((ushort)runtime.ID, rate);
                    _availableChannelsById.Add(runtime.ID, channelInfo);
                    _availableChannels.Add(channelInfo);
                }
            }

            // The empty name tells bindings that every property may have changed, including the
            // Can… flags.
            RaisePropertyChanged(string.Empty);
            UpdateSummary();
        }

        private void AddChannels(object selectedItems)
        {
            // ToList copies the matching items before any move, since removing an item from its
            // source collection can change a selection list passed in by the view while it is
            // enumerated. A parameter that isn't a list moves nothing, but the flags and summary
            // are still refreshed.
            if (selectedItems is IList<object> itemList)
            {
                foreach (var obj in itemList.Where(_ => _ is LoggedChannelInfo).ToList())
                {
                    var channelInfo = obj as LoggedChannelInfo;
                    // An id already logged is skipped, so a repeated add neither throws nor
                    // duplicates; the same object moves between sets and keeps its rate.
                    if (!_loggedChannelsById.ContainsKey(channelInfo.ChannelId))
                    {
                        _availableChannelsById.Remove(channelInfo.ChannelId);
                        _availableChannels.Remove(channelInfo);
                        _loggedChannelsById.Add(channelInfo.ChannelId, channelInfo);
                        _loggedChannels.Add(channelInfo);
                    }
                }
            }

            RaisePropertyChanged(nameof(CanAddChannels));
            RaisePropertyChanged(nameof(CanRemoveChannels));
            RaisePropertyChanged(nameof(CanClearChannels));
            UpdateSummary();
        }

        private void RemoveChannels(object selectedItems)
        {
            if (selectedItems is IList<object> itemList)
            {
                foreach (var obj in itemList.Where(_ => _ is LoggedChannelInfo).ToList())
                {
                    var channelInfo = obj as LoggedChannelInfo;

                    // Remove returns false for ids that aren't logged, so passed items that are
                    // only in the available list are ignored.
                    if (_loggedChannelsById.Remove(channelInfo.ChannelId))
                    {
                        _loggedChannels.Remove(channelInfo);
                        if (!_availableChannelsById.ContainsKey(channelInfo.ChannelId))
                        {
                            _availableChannelsById.Add(channelInfo.ChannelId, channelInfo);
                            _availableChannels.Add(channelInfo);
                        }
                    }
                }
            }

            RaisePropertyChanged(nameof(CanAddChannels));
            RaisePropertyChanged(nameof(CanRemoveChannels));
            RaisePropertyChanged(nameof(CanClearChannels));
            UpdateSummary();
        }

        private void ClearChannels()
        {
            // The user must confirm; declining leaves both lists untouched and skips the
            // notifications below.
            bool doClear = Factory.Dialogs.AskQuestion(
                  "Clear Logged Channels", StringsGeneral.ClearLoggedChannelsConfirmation,
                  "OK", "Cancel");

            if (!doClear)
                return;

            // Each logged channel returns to the available set with the rate it had, and the
            // logged set is emptied only after that copy.
            foreach (var channelInfo in _loggedChannels.ToList())
            {
                if (!_availableChannelsById.ContainsKey(channelInfo.ChannelId))
                {
                    _availableChannelsById.Add(channelInfo.ChannelId, channelInfo);
                    _availableChannels.Add(channelInfo);
                }
            }

            _loggedChannelsById.Clear();
            _loggedChannels.Clear();

            RaisePropertyChanged(nameof(CanAddChannels));
            RaisePropertyChanged(nameof(CanRemoveChannels));
            RaisePropertyChanged(nameof(CanClearChannels));
            UpdateSummary();
        }

        /// <summary>
        /// Each rate's sample is SAMPLE_HEADER_SIZE plus every channel's BytesPerSample, multiplied
        /// by LogRateSetToFrequency. Example: two 4-byte channels at a rate whose frequency is 25
        /// give (24 + 4 + 4) × 25 = 800 B/s, shown as 0.8 KB/s.
        /// </summary>
        private void UpdateSummary()
        {
            // Keying the totals by rate in a SortedDictionary makes the summary lines come out in
            // enum order.
            var ratesChannelCounts = new SortedDictionary<LoggingRates, int>();
            var ratesByteCounts = new SortedDictionary<LoggingRates, int>();

            foreach (var channel in _loggedChannels)
            {
                // Id 0 ends the list in the config layout and is never counted.
                if (channel.ChannelId == 0)
                    continue;

                if (!ratesChannelCounts.ContainsKey(channel.LoggingRate))
                    ratesChannelCounts[channel.LoggingRate] = 0;

                ratesChannelCounts[channel.LoggingRate]++;

                if (!ratesByteCounts.ContainsKey(channel.LoggingRate))
                    ratesByteCounts[channel.LoggingRate] = SAMPLE_HEADER_SIZE;

                ratesByteCounts[channel.LoggingRate] += channel.BytesPerSample;
            }

            string ratesSummaryText = "";
            int totalBytesPerSecond = 0;

            foreach (var pair in ratesChannelCounts)
            {
                if (pair.Value == 0)
                    continue;

                string loggingRateText = pair.Key.GetDescription();

                int bytePerSecond = ratesByteCounts[pair.Key] * LoggedChannelInfo.LogRateSetToFrequency(pair.Key);
                double kilobytesPerSecond = bytePerSecond / 1000.0;
                totalBytesPerSecond += bytePerSecond;

                ratesSummaryText += $"{loggingRateText}: {pair.Value} channel(s) at {kilobytesPerSecond.ToFormattedString(3, 1)} KB/s\n";
            }

            RatesSummaryText = ratesSummaryText;

            // The totals use decimal units: 800 B/s is 0.8 KB/s, 48 KB/min and 2.88 MB/hr.
            var totalKBytesPerSecond = totalBytesPerSecond / 1000.0;
            var totalKBytesPerMinute = totalKBytesPerSecond * 60;
            var totalMBytesPerHour = (totalKBytesPerMinute / 1000.0) * 60;

            // With nothing logged the total is zero, and the placeholder text shows instead.
            string throughputSummaryText = 
                totalBytesPerSecond > 0 ? 
                    $"Total Throughput: {totalKBytesPerSecond.ToFormattedString(3,1)} KB/s | {totalKBytesPerMinute.ToFormattedString(1,1)} KB/min | {totalMBytesPerHour.ToFormattedString(3,1)} MB/hr" : 
                    "No channels selected";

            ThroughputSummaryText = throughputSummaryText;
        }

        public void OnLoaded()
        {
            LoadChannels();
            // The event is static, so the subscription keeps this view model reachable until
            // OnUnloaded removes it; calling OnLoaded twice without OnUnloaded subscribes twice.
            LoggedChannelInfo.ChannelDataChanged += OnLoggedChannelInfoDataChanged;
        }

        /// <summary>
        /// Being static, the event fires for any LoggedChannelInfo instance, and each firing
        /// rebuilds the summary.
        /// </summary>
        private void OnLoggedChannelInfoDataChanged(object sender, LoggedChannelInfo e)
        {
            UpdateSummary();
        }

        public void OnUnloaded()
        {
            LoggedChannelInfo.ChannelDataChanged -= OnLoggedChannelInfoDataChanged;
        }

        /// <summary>
        /// Writes the logged channels back into the DataLoggingConfig variable in the layout
        /// LoadChannels reads: ids grouped by rate in rate order, the unused slots left at the zero
        /// id that ends the list.
        /// </summary>
        public void OnButtonOk()
        {
            if (_varLoggingConfig == null)
                return;

            // New arrays sized like the current ones start at zero, so every rate not used keeps a
            // count of zero.
            var counts = new byte[_varLoggingConfig.DataSetCounts.Length];
            var ids = new ushort[_varLoggingConfig.ChannelIds.Length];
            int idIndex = 0;

            // Ordering by rate, then id, groups channels by rate, matching how LoadChannels
            // assigns rates from consecutive counts.
            foreach (var channelInfo in _loggedChannels.OrderBy(c => c.LoggingRate).ThenBy(c => c.ChannelId))
            {
                // Because of that order, once a rate index falls outside the counts array, all
                // later channels do too; channels past the id capacity are dropped as well.
                if (idIndex >= ids.Length || (int)channelInfo.LoggingRate >= counts.Length)
                    break;

                counts[(int)channelInfo.LoggingRate]++;
                ids[idIndex++] = (ushort)channelInfo.ChannelId;
            }

            _varLoggingConfig.SetChannels(counts, ids);
        }

        public void OnButtonCancel()
        {
        }
    }
}
