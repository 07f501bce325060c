/*
 * Builds a chart-backed editor for up to eight clutches. At construction it reads each
 * Clutch{n}Output firmware variable and, for every one that is nonzero, creates a
 * ClutchGeometryModel and a coloured line series, then hands the series collection to the chart.
 * Models and series are kept in the same order, so position i in Clutches matches position i in
 * _clutchPlots. Any ModelChanged event redraws every clutch's pressure/torque points and refreshes
 * all bindings. Apply asks for confirmation and then pushes each clutch's data back.
 */
using Valvario.Common.MVVM;
using CyreZa.Core;
using CyreZa.Core.Languages;
using Microsoft.Web.WebView2.Wpf;
using Prism.Commands;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core;
using SciChart.Data.Numerics;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace CyreZa
{
    public class ClutchGeometryToolViewModel : BindableBase
    {
        /// <summary>
        /// Loop bound for the clutch slots; it must not exceed the length of _clutchColors, because
        /// the colour is indexed by the slot.
        /// </summary>
        const int CLUTCH_COUNT = 8;
        Mtc _mtc;
        SciChartSurface _chart;
        ObservableCollection<ClutchGeometryModel> _clutches;
        ClutchGeometryModel _selectedClutch;


        public string TitleText
        {
            get { return "Clutch Geometry Tool"; }
        }

        public ObservableCollection<ClutchGeometryModel> Clutches
        {
            get => _clutches;
            set { SetProperty(ref _clutches, value); }
        }

        public ClutchGeometryModel SelectedClutch
        {
            get => _selectedClutch;
            set { SetProperty(ref _selectedClutch, value); }
        }

        /// <summary>
        /// One colour per clutch slot, indexed by the zero-based slot i rather than by position in
        /// Clutches, so clutch 3 always draws in Yellow even when clutches 1 and 2 are absent.
        /// </summary>
        private Color[] _clutchColors = new Color[]
        {
            Colors.DeepPink,
            Colors.Lime,
            Colors.Yellow,
            Colors.Orange,
            Colors.Blue,
            Colors.Fuchsia,
            Colors.Cyan,
            Colors.SpringGreen
        };

        /// <summary>
        /// Filled in the same order as Clutches; UpdateChart relies on matching indices between the
        /// two collections.
        /// </summary>
        private ObservableCollection<IRenderableSeries> _clutchPlots = new ObservableCollection<IRenderableSeries>();

        public ClutchGeometryToolViewModel(Mtc mtc, SciChartSurface chart)
        {
            _mtc = mtc;
            _chart = chart;

            LoadClutches();


        }

        /// <summary>
        /// Finds clutches (via special variables) that are not empty, and adds them to the data model
        /// </summary>
        public void LoadClutches()
        {
            // Passed to every XyDataSeries constructor below.
            int pressCount = 400;
            ObservableCollection<ClutchGeometryModel> newClutches = new ObservableCollection<ClutchGeometryModel>();

            for (int i = 0; i < CLUTCH_COUNT; i++)
            {
                int number = i + 1;

                //if clutch a position is non-zero
                IVariable v = _mtc.ValvarioFirmware.FindVariableByName($"Clutch{number}Output");

                // A missing variable, or a raw value of 0, skips the slot entirely: for example,
                // if Clutch2Output is 0, slot 2 gets neither a model nor a series.
                if (v is not null && (int)v.RawValue != 0)
                {
                    ClutchGeometryModel cModel = new ClutchGeometryModel(number);
                    // Subscribing here makes any edit to the model redraw the chart.
                    cModel.ModelChanged += OnClutchModelChanged;
                    newClutches.Add(cModel);

                    var ds = new XyDataSeries<double>(pressCount)
                    {
                        SeriesName = cModel.Label
                    };

                    var yds = new FastLineRenderableSeries
                    {
                        DataSeries = ds,
                        StrokeThickness = 1,

                        Stroke = _clutchColors[i],
                        ResamplingMode = ResamplingMode.MinMax
                    };

                    _clutchPlots.Add(yds);



                }

            }

            // The whole collection is replaced, so bindings see one change; SelectedClutch becomes
            // null when no clutch was found.
            Clutches = newClutches;
            SelectedClutch = Clutches.FirstOrDefault();
            // The series must be attached before UpdateChart fills their data.
            _chart.RenderableSeries = _clutchPlots;

            UpdateChart();

        }

        void OnClutchModelChanged(object? sender, ClutchGeometryModel? clutch)
        {
            UpdateChart();
            // An empty property name tells bindings that every property may have changed.
            RaisePropertyChanged(string.Empty);
        }

        public void OnLoaded()
        {
            UpdateChart();
        }

        public void OnUnloaded()
        {
        }

        private void UpdateChart()
        {

            // Suspending updates batches all clears and appends into one redraw when the using
            // block ends.
            using (_chart.SuspendUpdates())
            {
                foreach (ClutchGeometryModel clutch in Clutches)
                {
                    // Because models and series were added together, the model's index is also its
                    // series index.
                    int clutchIndex = Clutches.IndexOf(clutch); //plots are added in the same order as the clutches
                    var renderableSeries = _clutchPlots[clutchIndex];
                    XyDataSeries<double> ds = renderableSeries.DataSeries as XyDataSeries<double>;
                    ds.Clear(false);

                    foreach (ClutchCapacityPoint point in clutch.CapacityPoints)
                    {
                        ds.Append(point.Pressure, point.Torque);
                    }


                }
            }

        }

        /// <summary>
        /// applies all clutch data back to variables
        /// </summary>
        public void Apply()
        {
            // Answering No returns before any clutch is applied, leaving all variables untouched.
            if (!Factory.Dialogs.AskQuestion("Update Clutch Geometry", "Update clutch goeometry data?",
                StringsGeneral.Yes, StringsGeneral.No))
                return;

            foreach(ClutchGeometryModel clutch in Clutches)
            {
                clutch.Apply();
            }
        }
    }
}
