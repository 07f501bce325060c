using System.Globalization;
using Valvario.Common;
using CyreZa.Core;
using Prism.Mvvm;
using System.Linq;
using System.Xml;

namespace CyreZa
{
    /// <summary>
    /// A linear gauge that shows a value against warning limits inside display limits.
    /// </summary>
    public class TargetGauge : GaugeBase
    {
        private GaugeLinearTargetView _targetGaugeContent;

        public override object GaugeContent => _targetGaugeContent;

        private int _labelTextSize = 10;
        public int LabelTextSize
        {
            get => _labelTextSize;
            set
            {
                SetProperty(ref _labelTextSize, value);
                MarkAsUnsaved();
            }
        }

        private int _scaleTextSize = 10;
        public int ScaleTextSize
        {
            get => _scaleTextSize;
            set
            {
                SetProperty(ref _scaleTextSize, value);
                MarkAsUnsaved();
            }
        }

        private string _targetColour = "#FFADFF2F";
        public string TargetColour
        {
            get => _targetColour;
            set
            {
                SetProperty(ref _targetColour, value);
                MarkAsUnsaved();
            }
        }

        #region Constructors

        /// <summary>
        /// Creates a new instance of this runtime gauge object. Use this constructor when instantiating from XML.
        /// </summary>
        /// <param name="parentTab">The ILoggingTab object to which this gauge will belong.</param>
        /// <param name="gaugeNode">The XmlNode object to read content from.</param>
        public TargetGauge(IGaugeTab parentTab, XmlNode gaugeNode) : base(GaugeTypes.Target, parentTab, gaugeNode)
        {
            // The base class evidently leaves limits at double.MinValue or double.MaxValue when
            // the XML omits them, so missing limits fall back to a 0..100 display range with
            // warnings at 10 and 90.
            if (_displayMin == double.MinValue) { _displayMin = 0; }
            if (_displayMax == double.MaxValue) { _displayMax = 100; }
            if (_warningMin == double.MinValue) { _warningMin = 10; }
            if (_warningMax == double.MaxValue) { _warningMax = 90; }
            // Built after the limits are settled so the view is created against final values.
            _targetGaugeContent = new GaugeLinearTargetView(this);
        }

        /// <summary>
        /// Creates a new instance of this runtime gauge object. Use this constructor when creating a new instance of this runtime gauge object from scratch.
        /// </summary>
        /// <param name="parentTab">The ILoggingTab object to which this gauge will belong.</param>
        /// <param name="title">The title of this gauge.</param>
        /// <param name="top">The top location of this gauge.</param>
        /// <param name="left">The left location of this gauge.</param>
        public TargetGauge(IGaugeTab parentTab, string title, double top = 5.0, double left = 5.0) : base(GaugeTypes.Target, parentTab, title, top, left)
        {
            // A new gauge gets a wide, short default size suited to a horizontal linear bar.
            _height = 120.0;
            _width = 550.0;
            _displayMin = 0;
            _displayMax = 100;
            // One tenth of the display span: 0..100 gives a warning minimum of 10 and a warning
            // maximum of 90.
            _warningMin = (_displayMax - _displayMin) / 10;
            _warningMax = _displayMax - _warningMin;
            _targetGaugeContent = new GaugeLinearTargetView(this);
        }

        #endregion

        /// <summary>
        /// Forces the subvisual layer to be redrawn.
        /// </summary>
        public override void ForceRefreshContent()
        {
            _targetGaugeContent?.ViewModel?.Refresh();
        }
        /// <summary>
        /// Order is display minimum, warning minimum, warning maximum, display maximum; label size,
        /// scale size and target colour are not written here, so they do not survive a save and
        /// reload.
        /// </summary>
        protected override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
        {
            if (Title.HasData()) xmlWriter.WriteAttributeString("Title", Title);
            xmlWriter.WriteAttributeString("DisplayMin", DisplayMin.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("WarningMin", WarningMin.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("WarningMax", WarningMax.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("DisplayMax", DisplayMax.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Setting the field to null lets ForceRefreshContent run safely after disposal through its
        /// null-conditional calls.
        /// </summary>
        protected override void OnDispose()
        {
            _targetGaugeContent?.Dispose();
            _targetGaugeContent = null;
        }
    }
}
