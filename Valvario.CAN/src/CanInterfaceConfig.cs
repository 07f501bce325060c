/*
 * Bus settings for a CAN interface: data rate mode, nominal and fast bit rates, silent mode and
 * termination resistor.
 */
using Valvario.Common;

namespace Valvario.CAN;

public class CanInterfaceConfig
{
	public CanDataRateModes DataRateMode { get; set; }
	public CanBitRatesNominal BitRateNominal { get; set; }
	public CanBitRatesFast BitRateFast { get; set; }


	public bool SilentOnBus { get; set; }
	public bool TerminationResistor { get; set; }

	public CanInterfaceConfig()
	{
		// Defaults are the classic data rate at 250K nominal, a 2M fast rate held for FD use, and
		// both silent mode and termination off.
		DataRateMode = CanDataRateModes.Normal;
		BitRateNominal = CanBitRatesNominal.CAN_250K;
		BitRateFast = CanBitRatesFast.CAN_2M;
		SilentOnBus = false;
		TerminationResistor = false;
	}

	public CanInterfaceConfig(CanInterfaceConfig copyFrom)
	{
		// Copies each of the five settings from copyFrom; a null argument throws.
		DataRateMode = copyFrom.DataRateMode;
		BitRateNominal = copyFrom.BitRateNominal;
		BitRateFast = copyFrom.BitRateFast;
		SilentOnBus = copyFrom.SilentOnBus;
		TerminationResistor = copyFrom.TerminationResistor;
	}
}
