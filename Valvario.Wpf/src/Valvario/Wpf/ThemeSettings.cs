/*
 * Holds the application-wide font sizes in one shared instance. The small and large sizes are
 * derived by multiplying the normal size by their scalers; with the defaults, 12 gives 10.8 small
 * and 15 large. Each setter acts only when SetProperty reports a real change: it raises change
 * notifications for the derived sizes that depend on it and then raises ThemeChanged.
 */
using System;

using Valvario.Common.MVVM;

namespace Valvario.Wpf
{
    public class ThemeSettings : BindableBase
    {
        public static readonly ThemeSettings _instance = new ThemeSettings();
        /// <summary>
        /// With a private constructor, this instance is the only ThemeSettings object, so bindings
        /// and ThemeChanged listeners all share it.
        /// </summary>
        public static ThemeSettings Instance => _instance;


        public event EventHandler<EventArgs> ThemeChanged;

        private double _fontSizeNormal = 12;

        private double _fontScalerSmall = 0.9;
        public double FontScalerSmall
        {
            get { return _fontScalerSmall; }
            set { if (SetProperty(ref _fontScalerSmall, value))
                {
                    RaisePropertyChanged(nameof(FontSizeSmall));
                    RaiseThemeChanged();
                } }
        }

        private double _fontScalerLarge = 1.25;
        public double FontScalerLarge
        {
            get { return _fontScalerLarge; }
            set { 
                if (SetProperty(ref _fontScalerLarge, value))
                {
                    RaisePropertyChanged(nameof(FontSizeLarge));
                    RaiseThemeChanged();
                }

            }
        }

        public double FontSizeNormal
        {
            get { return _fontSizeNormal; }
            set
            {
                if (SetProperty(ref _fontSizeNormal, value))
                {
                    // A change to the normal size affects both derived sizes, so both get
                    // notifications.
                    RaisePropertyChanged(nameof(FontSizeSmall));
                    RaisePropertyChanged(nameof(FontSizeLarge));
                    RaiseThemeChanged();
                }
            }
        }
        public double FontSizeSmall => _fontSizeNormal * _fontScalerSmall;
        public double FontSizeLarge => _fontSizeNormal * _fontScalerLarge;

        private ThemeSettings()
        {
        }

        /// <summary>
        /// Public so callers can signal a theme change without changing a font value.
        /// </summary>
        public void RaiseThemeChanged()
        {
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

    }
}
