/*
 * Checks that the Languages command opens the options dialog on its Language tab, and that
 * OptionsViewModel applies edited settings to AppConfig, the units and the language only on OK.
 * The local Change makes the same edits to a cancelled and an accepted view model and records each
 * close result, so the order Cancel then OK can be checked at the end.
 */
using CyreZa.Core;
using CyreZa.Core.Languages;
using Valvario.Common;

namespace CyreZa.Tests;

[Collection("App")]
public class OptionsTests
{
    [Fact]
    public void OptionsCommandsOpenTheirTabAndOkWritesTheSettingsWhileCancelLeavesThem()
    {
        var shell = TestHost.Start();
        shell.CommandLanguages.Execute(null);
        Assert.Equal(OptionsTabs.Language, TestDialogs.Instance.Calls.Last(c => c.Name == nameof(IDialogs.ShowOptions)).Args[0]);

        // pressure is the shared category object: Change selects Imperial for it through the view
        // model's Units row, and the finally puts it back.
        var pressure = UnitsCollection.GetUnits().UnitsTypeCatagories.Single(u => u.UnitsTypeCatagory == UnitsTypes.Pressure);
        var folder = Directory.CreateTempSubdirectory("options").FullName;
        var results = new List<DialogThreeButtons>();
        void Change(OptionsViewModel options)
        {
            options.DialogCloseRequested += (_, e) => results.Add(e.DialogResult);
            options.GridSnapSize = 40;
            options.GaugeRefreshRate = 100;
            options.ShowCANHelp = false;
            options.UsbFastBaudRateEnabled = false;
            options.Paths.Single(p => p.FileType == Factory.Files.CalFile).Folder = folder;
            options.Units.Single(u => u.UnitsType == pressure).Selection = UnitsStandardsOptions.Imperial;
            options.SelectedLanguageIndex = (int)LanguageSelections.deDE;
        }

        try
        {
            // Other tests share the settings store: Cancel must leave what is there.
            var (snap, canHelp, calDir, language) = (AppConfig.GridSnapSize, AppConfig.ShowCANHelp, AppConfig.Read("Paths", "CalFileInitDir"), Language.Instance.SelectedLanguage);
            // A new view model starts from the current settings, which the grid snap check
            // confirms before any edit is made.
            var cancelled = new OptionsViewModel();
            Assert.Equal(snap, cancelled.GridSnapSize);
            Change(cancelled);
            cancelled.CommandCancel.Execute(null);
            Assert.Equal(snap, AppConfig.GridSnapSize);
            Assert.Equal(canHelp, AppConfig.ShowCANHelp);
            Assert.Equal(calDir, AppConfig.Read("Paths", "CalFileInitDir"));
            // Metric here needs pressure to start as Metric, which the finally of this test
            // restores.
            Assert.Equal(UnitsStandards.Metric, Factory.Units.GetUnit(UnitsTypes.Pressure)!.UnitStandard);
            Assert.Equal(language, Language.Instance.SelectedLanguage);

            var accepted = new OptionsViewModel();
            Change(accepted);
            accepted.CommandOK.Execute(null);
            Assert.Equal(40, AppConfig.GridSnapSize);
            // After OK the stored refresh rate is AppConfig.REFRESH_RATE_MAX for the 100 set in
            // Change.
            Assert.Equal(AppConfig.REFRESH_RATE_MAX, AppConfig.GaugeRefreshRate);
            Assert.False(AppConfig.ShowCANHelp);
            Assert.False(AppConfig.UsbFastBaudRateEnabled);
            Assert.Equal(folder, AppConfig.Read("Paths", "CalFileInitDir"));
            Assert.Equal(UnitsStandards.Imperial, Factory.Units.GetUnit(UnitsTypes.Pressure)!.UnitStandard);
            Assert.Equal(LanguageSelections.deDE, Language.Instance.SelectedLanguage);
            // Default gives the type's own standard, Metric for pressure.
            pressure.UnitsStandardsSelection = UnitsStandardsOptions.Default;
            Assert.Equal(UnitsStandards.Metric, Factory.Units.GetUnit(UnitsTypes.Pressure)?.UnitStandard);
            // Each torque category has its own imperial unit: ft-lbs in whole numbers, and to 1 DP.
            Assert.Equal((171, 173), (Factory.Units.GetUnit(UnitsTypes.Torque0DP, UnitsStandards.Imperial)!.ID, Factory.Units.GetUnit(UnitsTypes.Torque, UnitsStandards.Imperial)!.ID));
            // Each view model raised DialogCloseRequested once, carrying the button it was closed
            // by.
            Assert.Equal(new[] { DialogThreeButtons.Cancel, DialogThreeButtons.OK }, results);
        }
        finally
        {
            // The unit categories are process-wide and keep their standard across settings stores.
            pressure.UnitsStandardsSelection = UnitsStandardsOptions.Metric;
        }
    }
}
