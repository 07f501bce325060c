/*
 * Estimates a clutch's torque capacity from its plate counts, friction ring, piston ring,
 * efficiency, friction coefficient and pressure curve. The constructor finds the clutch's firmware
 * variables by name and loads their display values into fields. Every accepted change recalculates
 * the maximum torque and a torque-against-pressure chart, then raises ModelChanged. Apply copies
 * the fields back to the variables. The geometry setters take text, ignore anything that does not
 * parse, and clamp values, with inner and outer diameters bounding each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Valvario.Common;
using Valvario.Common.MVVM;

namespace CyreZa.Core;
/// <summary>
/// One chart sample: a pressure in bar as passed to TorqueCapacity, and the resulting torque in
/// N·m.
/// </summary>
public struct ClutchCapacityPoint
{
    public double Pressure { get; set; }
    public double Torque { get; set; }

    public ClutchCapacityPoint(double pressure, double torque)
    {
        Pressure = pressure;
        Torque = torque;
    }
}

public class ClutchGeometryModel : BindableBase
{
    /// <summary>
    /// The constructor replaces these defaults through LoadFromVariables, which uses 0 for any
    /// variable not found.
    /// </summary>
    private int _clutchId = -1;
    private string _label = "Clutch";
    private int _singlePlateCount;
    private int _doublePlateCount = 7;
    private double _frictionId = 145;
    private double _frictionOd = 170;
    private double _frictionCoeff = 0.09;
    private double _pistonId = 75;
    private double _pistonOd = 130;
    private double _estimateEfficiency = 85;
    private double _pressureLinearity = 1;
    private double _maxEffectivePressure = 18;
    private double _maxTorqueCapacity;
    /// <summary>
    /// Preallocated for 400 entries and rebuilt from empty by CalculateClutchCapacity.
    /// </summary>
    private List<ClutchCapacityPoint> _capacityPoints = new List<ClutchCapacityPoint>(400);

    public event EventHandler<ClutchGeometryModel> ModelChanged;

    public int Id
    {
        get { return this._clutchId; }
    }

    public string Label
    {
        get { return this._label; }
        set { SetProperty(ref _label, value); }
    }

    public int SinglePlateCount
    {
        get { return this._singlePlateCount; }
        set
        {
            // Clamped to 0..50, and recalculated only when the stored value changes.
            if (SetProperty(ref _singlePlateCount, value.LimitToRange(0, 50)))
            {
                CalculateClutchCapacity();
            }
        }
    }

    public int DoublePlateCount
    {
        get { return this._doublePlateCount; }
        set
        {
            if (SetProperty(ref _doublePlateCount, value.LimitToRange(0, 50)))
            {
                CalculateClutchCapacity();
            }
        }
    }

    public string FrictionCoefficient
    {
        get { return _frictionCoeff.ToFormattedRoundedString(4, 1); }
        set
        {
            // Text that is not a number is ignored. Parsed values are clamped to 0.05..0.15 before
            // storing.
            if (double.TryParse(value, out double d))
            {
                if (SetProperty(ref _frictionCoeff, d.LimitToRange(FrictionCoeffMin, FrictionCoeffMax)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public double FrictionCoeffMin
    {
        get { return 0.05; }
    }

    public double FrictionCoeffMax
    {
        get { return 0.15; }
    }



    public string FrictionId
    {
        get { return this._frictionId.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                // The inner diameter is capped by the current outer diameter, and the outer is
                // floored by the inner. With OD 170, entering 200 for ID stores 170.
                if (SetProperty(ref _frictionId, d.LimitToRange(FrictionIdMin, FrictionIdMax)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public string FrictionOd
    {
        get { return this._frictionOd.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                if (SetProperty(ref _frictionOd, d.LimitToRange(FrictionOdMin, FrictionOdMax)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public double FrictionIdMin
    {
        get { return 0; }
    }

    public double FrictionIdMax
    {
        get { return _frictionOd; }
    }

    public double FrictionOdMin
    {
        get { return _frictionId; }
    }

    public double FrictionOdMax
    {
        get { return 500; }
    }

    public string PistonId
    {
        get { return this._pistonId.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                // Uses the same mutual bounding as the friction diameters, with the piston OD
                // capped at 300.
                if (SetProperty(ref _pistonId, d.LimitToRange(PistonIdMin, PistonIdMax)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public string PistonOd
    {
        get { return this._pistonOd.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                if (SetProperty(ref _pistonOd, d.LimitToRange(PistonOdMin, PistonOdMax)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public double PistonIdMin
    {
        get { return 0; }
    }

    public double PistonIdMax
    {
        get { return _pistonOd; }
    }

    public double PistonOdMin
    {
        get { return _pistonId; }
    }

    public double PistonOdMax
    {
        get { return 300; }
    }


    public string EstimatedEfficiency
    {
        get { return this._estimateEfficiency.ToFormattedRoundedString(1, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                // Percent from 1 to 100; TorqueCapacity divides it by 100.
                if (SetProperty(ref _estimateEfficiency, d.LimitToRange(1, 100)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public string PressureLinearity
    {
        get { return this._pressureLinearity.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                // The curve exponent, kept within 0.1..10, is applied as 1/gamma in
                // TorqueCapacity.
                if (SetProperty(ref _pressureLinearity, d.LimitToRange(0.1, 10)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public string MaxEffectivePressure
    {
        get { return this._maxEffectivePressure.ToFormattedRoundedString(2, 1); }
        set
        {
            if (double.TryParse(value, out double d))
            {
                if (SetProperty(ref _maxEffectivePressure, d.LimitToRange(1, 100)))
                {
                    CalculateClutchCapacity();
                }
            }
        }
    }

    public string MaxTorqueCapacity
    {
        get { return this._maxTorqueCapacity.ToFormattedRoundedString(1, 1); }
    }

    public List<ClutchCapacityPoint> CapacityPoints
    {
        get { return _capacityPoints; }
    }


    public ClutchGeometryModel(int clutchId)
    {
        _clutchId = clutchId;
        // clutchId 1 gives "Clutch A" and 2 gives "Clutch B".
        _label = "Clutch " + (char)('A' + (clutchId - 1));

        FindVariables();
        LoadFromVariables();

        // initilize chart points
        CalculateClutchCapacity();
    }

    #region variables
    private IVariable _varSinglePlateCount;
    private IVariable _varDoublePlateCount;
    private IVariable _varFrictionId;
    private IVariable _varFrictionOd;
    private IVariable _varPistonId;
    private IVariable _varPistonOd;
    private IVariable _varEstimateEfficiency;
    private IVariable _varPressureLinearity;
    private IVariable _varMaxEffectivePressure;
    #endregion variables

    /// <summary>
    /// Variable names are built from the clutch id; for id 2, one is "Clutch2FrictionID". Without
    /// Valvario firmware every variable stays null, so loading reads 0 and Apply writes nothing.
    /// </summary>
    private void FindVariables()
    {
        IValvarioFirmware firmware = Factory.AppController.CurrentDevice.ValvarioFirmware;
        if (null == firmware)
        {
            return;
        }

        _varSinglePlateCount = firmware.FindVariableByName($"Clutch{_clutchId}PlateCntSingle");
        _varDoublePlateCount = firmware.FindVariableByName($"Clutch{_clutchId}PlateCntDouble");

        _varFrictionId = firmware.FindVariableByName($"Clutch{_clutchId}FrictionID");
        _varFrictionOd = firmware.FindVariableByName($"Clutch{_clutchId}FrictionOD");

        _varPistonId = firmware.FindVariableByName($"Clutch{_clutchId}PistonID");
        _varPistonOd = firmware.FindVariableByName($"Clutch{_clutchId}PistonOD");

        _varEstimateEfficiency = firmware.FindVariableByName($"Clutch{_clutchId}Eta");
        _varPressureLinearity = firmware.FindVariableByName($"Clutch{_clutchId}PrsCurveExp");

        _varMaxEffectivePressure = firmware.FindVariableByName($"Clutch{_clutchId}MaxPrs");
    }

    /// <summary>
    /// Writes the fields directly, bypassing the clamps and per-property notifications. The final
    /// recalculation then announces everything at once.
    /// </summary>
    private void LoadFromVariables()
    {
        this._singlePlateCount = (int)(_varSinglePlateCount?.DisplayValue ?? 0.0); // var get
        this._doublePlateCount = (int)(_varDoublePlateCount?.DisplayValue ?? 0.0); // var get

        this._frictionId = _varFrictionId?.DisplayValue ?? 0.0; //  var get
        this._frictionOd = _varFrictionOd?.DisplayValue ?? 0.0; //  var get

        this._pistonId = _varPistonId?.DisplayValue ?? 0.0; //  var get
        this._pistonOd = _varPistonOd?.DisplayValue ?? 0.0; //  var get

        this._estimateEfficiency = _varEstimateEfficiency?.DisplayValue ?? 0.0; //  var get
        this._pressureLinearity = _varPressureLinearity?.DisplayValue ?? 0.0; //  var get

        this._maxEffectivePressure = _varMaxEffectivePressure?.DisplayValue ?? 0.0; // var get

        CalculateClutchCapacity();
    }

    private void CalculateClutchCapacity()
    {
        // The maximum is the torque at the maximum effective pressure.
        this._maxTorqueCapacity = TorqueCapacity(this._maxEffectivePressure);

        // Clear those old points
        this._capacityPoints.Clear();

        // Build the chart to the max of effective pressure

        for (double testPressure = 0; testPressure <= this._maxEffectivePressure * 1.1; testPressure += 0.1)
        {
            double torque = TorqueCapacity(testPressure);
            this._capacityPoints.Add(new ClutchCapacityPoint(testPressure, torque));
        }

        // An empty property name tells bindings that all properties changed, which covers
        // MaxTorqueCapacity and the chart.
        RaisePropertyChanged(string.Empty);

        RaiseModelChanged();
    }

    // Calculates the area of the piston governing the clutch torque capacity calculations
    private double ClutchAreaM2()
    {
        double area;
        if (this._pistonId == 0)
        {
            // without piston ID, assume it is a BAS clutch style disc
            // them the additional effective area is on one side only
            double r = 0.5 * this._pistonOd;
            area = System.Math.PI * r * r * 1e-6;  // mm2 to m2
            return area;
        }

        // CUSTOM CLUTCH circular rings
        // defined by: CLUTCH_PISTON_ID and CLUTCH_PISTON_OD
        double id = this._pistonOd;  // id should always have the OD value
        // When the piston ID exceeds the OD, both values equal the OD and the area comes out as 0
        // rather than negative.
        double od = System.Math.Min(_pistonId, id);  // od should be smallest value

        area = 0.25 * System.Math.PI * ((id * id) - (od * od)) * 1e-6;  // mm2 to m2
        return area;  // m2
    }

    // Calculates the effective radius of the clutch
    private double ClutchEffectiveRadiusM()
    {
        double effectiveRadius;

        // friction inner and outer radius
        double ro = 0.5 * this._frictionOd;
        double ri = 0.5 * this._frictionId;
        effectiveRadius = 0.5 * (ro + ri) * 0.001;  // mm to m

        return effectiveRadius;  // m
    }
    // Calculates estimated torque capacity on clutch
    private double TorqueCapacity(double effectivePressure)
    {
        double maxEffPrs = this._maxEffectivePressure;

        // Ensure pressure input is bounded to operating range
        double prsThisBar = Math.Max(0.0, effectivePressure);


        // Uses rearranged form of pressure normalization function
        // prs = maxPrs * pow((clPrs / maxPrs), prsLinearity)
        // http://www.wolframalpha.com/input/?i=y+%3D+A*(x%2FA)^K+for+x
        if ((maxEffPrs > 0.000001f) && (prsThisBar < maxEffPrs))
        {
            double gamma = this._pressureLinearity;  // Linearity factor (unitless fraction)

            double fr = (prsThisBar / maxEffPrs).LimitToRange(0.0, 1.0);
            double x = System.Math.Pow(fr, 1.0 / gamma);  // (clPrs / maxEffPrs);
            prsThisBar = x * maxEffPrs;
        }

        // Double plates count twice: 7 double and 0 single give N = 14. With 18 bar (1.8e6 Pa),
        // area 0.008855, eta 0.85, re 0.07875 and mu 0.09, the torque is about 1344 N·m.
        double N = this.DoublePlateCount * 2 + this.SinglePlateCount;  // number of sets of plates
        double Ac = this.ClutchAreaM2();
        double re = this.ClutchEffectiveRadiusM();
        double prsThisPa = prsThisBar * 1e5;  // Pa
        double eta = this._estimateEfficiency * 0.01;  // efficiency
        double mu = this._frictionCoeff; // friction coefficient
        double a = 1.0;  // Factor to support future expansion
        double b = 1.0;  // Factor to support future expansion
        double c = 1.0;  // Factor to support future expansion

        double numerator = mu * a * (N * (prsThisPa * Ac * eta) * re * b);
        double torque = numerator / c;
        return torque;  // N-m
    }

    /// <summary>
    /// Passes the model itself as the event argument.
    /// </summary>
    private void RaiseModelChanged()
    {
        ModelChanged?.Invoke(this, this);
    }

    /// <summary>
    /// Nothing reaches the device until this runs. Variables not found are skipped.
    /// </summary>
    public void Apply()
    {
        _varSinglePlateCount?.UpdateValue(this._singlePlateCount);
        _varDoublePlateCount?.UpdateValue(this._doublePlateCount);

        _varFrictionId?.UpdateValue(this._frictionId);
        _varFrictionOd?.UpdateValue(this._frictionOd);

        _varPistonId?.UpdateValue(this._pistonId);
        _varPistonOd?.UpdateValue(this._pistonOd);

        _varEstimateEfficiency?.UpdateValue(this._estimateEfficiency);
        _varPressureLinearity?.UpdateValue(this._pressureLinearity);

        _varMaxEffectivePressure?.UpdateValue(this._maxEffectivePressure);
    }
}
