using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Dynamic;
using System.Security.Cryptography;
using Valvario.Common;
using CyreZa.Core;


namespace CyreZa.Core;

/// <summary>
/// Implementation of <see cref="IUnitsType"/>, wrapping a specfic type (ie Length, Angle, etc)
/// With a knowledge of the unit types in it catagory as well as known units standards for the type.
/// </summary>
public class UnitsType : IUnitsType
{
    public event EventHandler<UnitsTypeEventArgs> UnitsStandardSelectionChanged;

    private IUnitsMode _unitsMode;

    private bool _canChooseUnits = false;

    private UnitsStandards _currentUnitsStandard;

    private UnitsStandards _defaultUnitsStandard;

    /// <summary>
    /// Gets the identifier for this catagory of units. (Length, Angle, MassRate, etc)
    /// </summary>
    /// <value>The identifier.</value>
    public int ID { get; private set; }

    /// <summary>
    /// Gets a displayable name for this catagory of units.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; private set; }

    /// <summary>
    /// Gets the unit catagory.
    /// </summary>
    /// <value>The types of units.</value>
    public Valvario.Common.UnitsTypes UnitsTypeCatagory { get; private set; }

    /// <summary>
    /// Gets all the units of this type.
    /// </summary>
    /// <value>The units of this type.</value>
    public List<IUnit> UnitsOfThisType { get; set; }

    /// <summary>
    /// Gets or sets the currently selected units of this type.
    /// </summary>
    /// <value>The selected units.</value>
    public UnitsStandardsOptions UnitsStandardsSelection
    {
        get { return _unitsMode.Mode; }
        set
        {
            // The mode is persisted even when units cannot be chosen, but the current standard
            // only follows it for choosable types.
            _unitsMode.Mode = value;
            if (this.CanChooseUnits)
            {
                // This cast relies on UnitsStandardsOptions and UnitsStandards sharing underlying
                // values for Metric and Imperial.
                this.CurrentUnitStandard = (_unitsMode.Mode == UnitsStandardsOptions.Default)
                    ? _defaultUnitsStandard
                    : (UnitsStandards)_unitsMode.Mode;
            }
        }
    }

    /// <summary>
    /// The currently selected units standard for this type.
    /// </summary>
    /// <value>The current type of the unit standard.</value>
    public UnitsStandards CurrentUnitStandard
    {
        get { return _currentUnitsStandard; }
        set
        {
            // Every assignment raises both events, even when the value is unchanged.
            _currentUnitsStandard = value;

            // Notify the selection changed, and General units manager of the change.
            // (When the selection changes, it will also notify the global singleton)
            UnitsTypeEventArgs me = new UnitsTypeEventArgs()
            {
                Source = this,
                NewUnitStandard = this.CurrentUnitStandard,
            };

            // The local event fires before the global units manager is told, so local subscribers
            // see the change first.
            UnitsStandardSelectionChanged?.Invoke(this, me);
            Factory.Units?.RaiseUnitsChanged(this, me);
        }
    }


    /// <summary>
    /// Gets a value indicating whether this instance can choose units.
    /// </summary>
    /// <value><c>true</c> if this instance can choose units; otherwise, <c>false</c>.</value>
    public bool CanChooseUnits
    {
        get { return _canChooseUnits; }
    }

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="UnitsType" /> class.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="unitsType">Type of the unit.</param>
    /// <param name="defaultStandard">The default unit standard.</param>
    public UnitsType(string name, UnitsTypes unitsType, UnitsStandards defaultStandard = UnitsStandards.Metric)
    {
        this.ID = (int)unitsType;
        this.Name = name;
        this.UnitsOfThisType = new List<IUnit>();
        this.UnitsTypeCatagory = unitsType;
        _defaultUnitsStandard = defaultStandard;
        // This runs before _unitsMode exists, so it must not read the mode; it sets the default
        // standard and raises change events straight away.
        this.CurrentUnitStandard = defaultStandard;

        // Usually this type of unit has different possible values - metric or imperial say. In rare occasions, there is no choice to make. 
        // Eg, for electical current, it is only Amps.
        _unitsMode = Factory.CreateUnitsMode(this.UnitsTypeCatagory.ToString());
        // Only Metric or Imperial defaults are treated as choosable; any other standard stays
        // fixed for the type's lifetime, and the stored mode is ignored.
        if ((defaultStandard == UnitsStandards.Metric) || (defaultStandard == UnitsStandards.Imperial))
        {
            _canChooseUnits = true;
            // The stored per-type selection replaces the default, so a second change event is
            // raised during construction.
            this.CurrentUnitStandard = (_unitsMode.Mode == UnitsStandardsOptions.Default)
                ? defaultStandard
                : (UnitsStandards)_unitsMode.Mode;
        }
        else
        {
            _canChooseUnits = false;
        }
    }

    #endregion Constructors

    #region Public Methods

    /// <summary>
    /// Gets a Unit - an instance of the conversion class - to convert to the currently selected u standard.
    /// </summary>
    /// <returns>A unit for the currently selected standard</returns>
    public IUnit GetUnitofCurrentStandard()
    {
        // Returns null when no unit matches the current standard, and the first match if several
        // do.
        IUnit foundUnit = this.UnitsOfThisType.Find(u => u.UnitStandard == this.CurrentUnitStandard);
        return foundUnit;
    }

    #endregion Public Methods
}
