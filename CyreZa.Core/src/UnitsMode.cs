/*
 * Stores a units standard choice in the "Units" section of the application configuration, under
 * the key given at construction. Each read goes back to the configuration, so _mode only caches
 * the last value read or written. Missing data falls back to Metric.
 */
using System;

namespace CyreZa.Core;

/// <summary>
/// Default implementation of IUnitsMode that reads the selected Units Standard from the application configuration.
/// </summary>
public class UnitsMode : IUnitsMode
{
    private string _configKey;
    private UnitsStandardsOptions _mode;

    public UnitsStandardsOptions Mode
    {
        get { return GetMode(); }
        set { SetMode(value); }
    }


    private void SetMode(UnitsStandardsOptions newMode)
    {
        _mode = newMode;
        AppConfig.Write("Units", _configKey, _mode.ToString());
    }

    private UnitsStandardsOptions GetMode()
    {
        UnitsStandardsOptions mode = UnitsStandardsOptions.Metric;
        string data = null;

        data = AppConfig.Read("Units", _configKey, UnitsStandardsOptions.Metric.ToString());
        if (data != null)
        {
            try
            {
                // Enum.Parse throws for text that matches no member, and the catch turns that into
                // Metric.
                mode = (UnitsStandardsOptions)Enum.Parse(typeof(UnitsStandardsOptions), data);
            }
            catch
            {
                mode = UnitsStandardsOptions.Metric;
            }
        }

        _mode = mode;
        return _mode;
    }

    public UnitsMode(string key)
    {
        _configKey = key;
    }
}
