using System;
using OBRELIA.Obdario.Hybrid;

namespace OBRELIA.Obdario.NetManager.Driver
{
	/// <summary>
	///     Driver scans newest log entries, to find the driver or the crash culprit
	/// </summary>
	public static class LogStatusReader
	{
		/// <summary>
		/// Every field is null when no matching entry was found in the scanned window.
		/// </summary>
		internal struct LogStatusInformation
		{
			public long? DriverOrCrashCulpritTransponder;
			public string DriverOrCrashCulpritName;
			public int? CrashLogPos;
			public DateTime? CrashLogTime;
			public bool? IsActiveCrash;
		}

		/// <summary>
		/// Reads the newest log entries until a driver transponder is found. When findCrashEntry is
		/// set, it also keeps reading until a crash entry is found, within a fixed number of
		/// entries. Values above 256 count as a driver transponder. 1, 2, -132 and -133 mark a
		/// crash, and of those only 1 and -132 count as active.
		/// </summary>
		internal static LogStatusInformation ReadStatus(HybridConnection connection, bool findCrashEntry)
		{
			long? driverOrCrashCulpritTransponder = null;
			int? crashLogPos = null;
			DateTime? crashLogTime = null;
			bool? isActiveCrash = null;
			if (connection.Capabilities.UsesLargeMemory())
			{
				// The flash scan starts at the position returned here and walks downwards,
				// decrementing before each read.
				int startPos = connection.ReadConfigFromFlash(true, false);

				for (int i = 0; i < 56; i++)
				{
					startPos--;
					// Positions below 4 are never read, so the loop can end before 56 entries.
					if (startPos < 4) break;
					var entry = connection.ReadLogEntryFromFlash(startPos, false, false);
					if (!driverOrCrashCulpritTransponder.HasValue)
					{
						if (entry.Transponder > 256) driverOrCrashCulpritTransponder = entry.Transponder;
					}
					if (!crashLogPos.HasValue)
					{
						if (entry.Transponder == 1 || entry.Transponder == 2 ||
							entry.Transponder == -132 || entry.Transponder == -133)
						{
							// Flash positions are stored negated. EEPROM positions in the other
							// branch are stored as read.
							crashLogPos = -startPos;
							crashLogTime = entry.Date;
							isActiveCrash = entry.Transponder == 1 || entry.Transponder == -132;
						}
					}
					// The first transponder found is kept, so the newest matching entry wins.
					if (driverOrCrashCulpritTransponder.HasValue) if (crashLogPos.HasValue || !findCrashEntry) break;
				}
			}
			else
			{
				var memoryPartition = connection.ReadMemoryPartiton();
				var startPos = memoryPartition.NewestLogEntryPos;

				// The EEPROM scan reads at most 28 entries. Each next position is passed through
				// CalculateLogOverflow, so reading wraps within the log partition.
				for (int i = 0; i < 28; i++)
				{
					var entry = connection.ReadLogEntryFromEEProm(startPos);
					if (!driverOrCrashCulpritTransponder.HasValue)
					{
						if (entry.Transponder > 256) driverOrCrashCulpritTransponder = entry.Transponder;
					}
					if (!crashLogPos.HasValue)
					{
						if (entry.Transponder == 1 || entry.Transponder == 2 ||
							entry.Transponder == -132 || entry.Transponder == -133)
						{
							crashLogPos = startPos;
							crashLogTime = entry.Date;
							isActiveCrash = entry.Transponder == 1 || entry.Transponder == -132;
						}
					}
					if (driverOrCrashCulpritTransponder.HasValue) if (crashLogPos.HasValue || !findCrashEntry) break;
					startPos = memoryPartition.CalculateLogOverflow(startPos + 1);
				}
			}
			return new LogStatusInformation
			{
				DriverOrCrashCulpritTransponder = driverOrCrashCulpritTransponder,
				DriverOrCrashCulpritName = driverOrCrashCulpritTransponder.HasValue ? NetManager.DataProvider?.GetPersonNameByTransponder(driverOrCrashCulpritTransponder.Value) : null,
				CrashLogPos = crashLogPos,
				CrashLogTime = crashLogTime,
				IsActiveCrash = isActiveCrash
			};
		}
	}
}
