/*
 * Represents one runtime value decoded from CAN frames, placed as a leaf in the CAN network tree,
 * so it accepts no sub-items and its visibility checks always pass. It binds to a single CAN
 * message whose ID equals CanId. That binding is set explicitly, or lazily on the first matching
 * frame seen by OnNewCanMessage or UpdateFromLoggedFrame, and rebinding stops the old stream
 * before starting a new one. While the studio logger is recording or replaying a log, each
 * RawValue write appends the rounded BaseValue to the logged series. Timestamps come from the
 * bound message.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

using Valvario.CAN;

namespace CyreZa.Core
{
    public class CanNetworkSignal : RuntimeCAN, ICanNetworkItem, IXmlReadWritable
    {
        protected bool _isEnabled = true;
        protected bool _isVisible = true;
        protected bool _isVisibleFiltered = true;
        protected double _multiplier = 1;

        protected CanStudio _canStudio;
        protected ICanNetworkItem _parentItem;
        protected string _signalName;
        protected string _description;
        protected int _id;
        protected bool _isChildVisible;
        protected ObservableCollection<ICanNetworkItem> _visibleSubItems;
        protected double _offset;

        /// <summary>
        /// Counter shared by all signals. The label constructor asks the base for ID 10000 plus
        /// this count, and both constructors increment it and then raise it to ID + 1 when ID -
        /// 10000 is not below it.
        /// </summary>
        private static int _signalCount = 0;

        public static int SignalCount => _signalCount;
        public ICanNetworkItem ParentItem { get => _parentItem; set => _parentItem = value; }
        public ICanNetwork ParentNetwork
        {
            get
            {
                ICanNetwork _parentNetwork = null;
                // Walks up the parent chain and stops at the nearest ICanNetwork ancestor. Returns
                // null for a signal with no network above it.
                for (ICanNetworkItem parent = ParentItem; parent != null; parent = parent.ParentItem)
                    if (parent is ICanNetwork network)
                    {
                        _parentNetwork = network;
                        break;
                    }
                return _parentNetwork;
            }
        }

        public string SignalName
        {
            get => _signalName;
            set
            {
                SetProperty(ref _signalName, value, nameof(SignalName));
                // The name also replaces the stored label. Label's getter ignores _label, so the
                // raised change only prompts bindings to re-read the composed text.
                _label = _signalName;
                RaisePropertyChanged(nameof(Label));

                // Needs Factory.CanStudio to be available whenever the name changes, including
                // during construction.
                Factory.CanStudio.RaiseNetworkSignalsListChanged(ParentNetwork);
            }
        }
        /// <summary>
        /// Composed from the parent's label and the signal name: parent "Engine" with name "RPM"
        /// gives "Engine: RPM". With no parent it gives ": RPM".
        /// </summary>
        public override string Label { get => ParentItem?.Label + ": " + _signalName; set => SetProperty(ref _label, value); }
        public string TreeLabel => Label;
        public override string Abbreviation { get => _abbreviation; set => SetProperty(ref _abbreviation, value); }
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        public string HierarchyLabel => "Not Implemented";
        public string HeaderFull => Label;
        public string IconString => "\uf201";
        public string IconColour => "#FF93FF00";
        public string TreeFontColour => Colour;
        public override string Colour
        {
            get
            {
                return base.Colour;
            }
            set
            {
                base.Colour = value;
                RaisePropertyChanged("TreeFontColour");
            }
        }

        public CanNetworkItemTypes ItemType => CanNetworkItemTypes.Signal;
        /// <summary>
        /// &amp;&amp; binds before ||, so a signal shows when both its own flags are set, or when
        /// _isChildVisible is set regardless of them.
        /// </summary>
        public bool IsVisible => _isVisible && _isVisibleFiltered || _isChildVisible;
        public bool IsEnabled => _isEnabled;
        public bool IsExpanded { get; set; }

        public override double Multiplier
        {
            get => _multiplier;
            set
            {
                SetProperty(ref _multiplier, value);
            }
        }

        public override double Offset
        {
            get => _offset;
            set
            {
                SetProperty(ref _offset, value);
            }
        }

        public override int Decimals 
        { 
            get => _decimals; 
            set 
            { 
                // Clamped to 0..15 because BaseValue passes this to Math.Round, which rejects
                // digit counts outside that range.
                SetProperty(ref _decimals, value.LimitToRange(0, 15)); 
            } 
        }

        public override int MultiplexorPosition
        {
            get => _multiplexPos;
            set
            {
                SetProperty(ref _multiplexPos, value);
                // A negative position also clears the multiplexor to -1. Position 0 is not counted
                // as multiplexed by IsMultiplexed.
                if (_multiplexPos < 0) Multiplexor = -1;
                RaisePropertyChanged(nameof(IsMultiplexed));
                RaisePropertyChanged(nameof(MuliplexorPositionIndex));
            }
        }
        public int MuliplexorPositionIndex 
        { 
            // One-based view of the position: position -1 shows as index 0, and setting index 3
            // stores position 2.
            get => MultiplexorPosition + 1;
            set => MultiplexorPosition = value - 1;
        }
        public bool IsMultiplexed => _multiplexPos > 0;

        public virtual IReadOnlyCollection<ICanNetworkItem> SubItems => null;
        public virtual ObservableCollection<ICanNetworkItem> VisibleSubItems { get => _visibleSubItems; set => SetProperty(ref _visibleSubItems, value); }

        public override double RawValue
        {
            get => _rawValue;
            set
            {
                // Stored without a change notification. Logging happens only while the logger
                // records or loads from a log.
                _rawValue = value;
                if ( _canStudio.Logger.IsRecording || _canStudio.Logger.IsLoadingFromLog )
                {
                    LogValue(Runtime._logging.Seconds, (float)BaseValue);
                }
            }
        }
        public override double BaseValue 
        { 
            // Reads are rounded to Decimals: 3.14159 with Decimals 2 reads as 3.14, and this
            // rounded value is what gets logged.
            get => Math.Round(base.BaseValue, Decimals); 
            protected set => base.BaseValue = value; 
        }

        public CanNetworkSignal(string label, string abbreviation) : base(null, 10000 + _signalCount, label, abbreviation, Valvario.Common.RuntimeTypes.Float32)
        {
            _signalCount++;
            // A signal loaded with a high ID pushes the counter past it. With count 2 after
            // incrementing and ID 10005, 5 >= 2 sets the count to 10006.
            if (ID - 10000 >= _signalCount) _signalCount = ID + 1;

            // Assigned before SignalName, whose setter raises a studio notification.
            _canStudio = Factory.CanStudio;

            SignalName = label;
        }
        /// <summary>
        /// The ID is read from the node by the base constructor. SignalName and Description are the
        /// attributes WriteAdditionCanNetworkDataToXML writes.
        /// </summary>
        public CanNetworkSignal(XmlNode node) : base(null, node)
        {
            _signalCount++;
            if (ID - 10000 >= _signalCount) _signalCount = ID + 1;

            _canStudio = Factory.CanStudio;
            SignalName = XMLParser.AttributeToString(node, "SignalName", "");
            Description = XMLParser.AttributeToString(node, "Description", "");
        }

        public void SetCanMessage(ICanData message)
        {
            // The stream on the previous message is stopped before it is replaced, so two streams
            // never run for one signal.
            if (_canMessage != null) StopStream();
            _canMessage = CANFrameBase.CreateFrom(message);
            InitCanMessage();
        }
        public void SetCanMessage(ICanMessage message)
        {
            if (_canMessage != null) StopStream();
            _canMessage = message;
            InitCanMessage();
        }
        protected override void InitCanMessage()
        {
            StartStream();
        }

        public bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            return false;
        }

        public bool AddItem(ICanNetworkItem item, ICanNetwork parentNetwork)
        {
            return false;
        }

        public void ClearItems()
        {
        }

        public bool RemoveItem(ICanNetworkItem item)
        {
            return false;
        }

        public bool CheckVisibility()
        {
            return true;
        }

        public bool CheckVisibility(string filter)
        {
            return true;
        }

        public bool OnNewCanMessage(ICanData message)
        {
            // Frames with another ID are ignored and return false. The first matching frame binds
            // the message if none is bound yet.
            if (message != null && message.Id == CanId)
            {
                ICanData msg = message as ICanData;

                if (_canMessage is null)
                {
                    SetCanMessage(msg);
                }

                return OnCanMessageReceived(message);
            }
            return false;
        }

        protected override void OnNewCommsDataReceived(object sender, ICommsData message)
        {
            base.OnNewCommsDataReceived(sender, message);
        }

        public override void LogValue(float time, float value, bool forceSaveUnchangedValue = false)
        {
            // The time argument is unused. With no bound message nothing is logged.
            if (CanMessage is null) return;

            TimeSpan timespan = TimeSpan.Zero;
            // When replaying a file the frame stamp is already log-relative. Live stamps are
            // shifted by LogStartTime when it is positive: stamp 12.5 s with start 10 s logs at
            // 2.5 s.
            if (_canStudio.Logger.IsLoadingFromLog)
            {
                timespan = CanMessage.TimeStamp; //From file, stamp holds the message time
            }
            else
            {
                timespan = _canStudio.Logger.LogStartTime > 0
                    ? CanMessage.TimeStamp - TimeSpan.FromSeconds(_canStudio.Logger.LogStartTime)
                    : CanMessage.TimeStamp;
            }

            LoggedSeries?.Append((float)timespan.TotalSeconds, value, forceSaveUnchangedValue);
        }
        public override void LogCurrentValue(float time, bool forceSaveUnchangedValue = false)
        {
            if (CanMessage is null) return;

            TimeSpan timespan = TimeSpan.Zero;
            if (_canStudio.Logger.IsLoadingFromLog)
            {
                timespan = CanMessage.TimeStamp;
            }
            else
            {
                timespan = _canStudio.Logger.LogStartTime > 0
                    ? CanMessage.TimeStamp - TimeSpan.FromSeconds(_canStudio.Logger.LogStartTime)
                    : CanMessage.TimeStamp;
            }

            // Same timing as LogValue, but always logs the current rounded BaseValue.
            LoggedSeries?.Append((float)timespan.TotalSeconds, (float)BaseValue, forceSaveUnchangedValue);
        }

        public void UpdateFromLoggedFrame(ILoggedCanFrame frame)
        {
            if (frame.Id != CanId) return;

            if (CanMessage is null)
            {
                // Creates an empty frame carrying CanId so SetCanMessage can start streaming
                // before the first logged frame is applied.
                CANFrameNormal msg = new();
                msg.ID = CanId;
                SetCanMessage(msg);
            }

            // Pooled buffer. If none is available the frame is dropped. It is returned at the end,
            // after its last use.
            CanDataStd canMessage = CanDataStd.Rent();
            if (canMessage is null) return;
            canMessage.Type = frame.IdType == CanIdentifierTypes.Extended 
                ? CanMessageTypeFlags.CanMsgExtended 
                : CanMessageTypeFlags.CanMsgStandard;
            canMessage.Id = frame.Id;
            canMessage.Dlc = (byte)frame.DLC;
            canMessage.Direction = frame.Direction;
            canMessage.TimeStamp = frame.TimeStamp;
            Array.Copy(frame.Data, canMessage.Bytes, canMessage.Length);
            // The bound message is updated first, then OnNewCanMessage handles the frame. The
            // value is then logged against the logged frame's own timestamp path.
            CanMessage?.Update(canMessage);
            OnNewCanMessage(canMessage);
            LogValue((float)frame.TimeStamp.TotalSeconds, (float)BaseValue);
            CanDataStd.Return(canMessage);
        }

        /// <summary>
        /// Writes only the signal-specific attributes that the XML constructor reads back.
        /// </summary>
        public void WriteAdditionCanNetworkDataToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("SignalName", SignalName);
            xmlWriter.WriteAttributeString("Description", Description);
        }
    }
}
