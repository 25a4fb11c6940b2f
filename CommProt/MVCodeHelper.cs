using System;
using System.Collections.Generic;

namespace CommProt
{
	public static class MVCodeHelper
	{
		/// <summary>
		/// Attempts to find a matching measured value for text utilizing a tolerant parsing approach.
		/// </summary>
		/// <param name="possibleMVCode">The possible measured code.</param>
		/// <param name="setSIunitIfUnknown">
		/// if set to <c>true</c> then SI unit will be set if measurement
		/// unit is unknown -or- has not been provided.
		/// </param>
		/// <returns>A measured value; otherwise, MVCode.INVALID.</returns>
		public static MVCode ParseSafe(string possibleMVCode, bool setSIunitIfUnknown = true)
		{
			if (string.IsNullOrEmpty(possibleMVCode))
				return MVCode.INVALID;

			// Anything from the first "[" on is dropped before matching, so "Tx [°C]" is matched
			// as "Tx".
			string text = StringHelper.TruncateAt("[", possibleMVCode).Trim();

		#region " Attempt to do direct MVCode parsing first "

			try
			{
				// Enum.Parse also takes numeric text, so "3" yields the code with value 3 even if
				// no member has it; whitespace-only text throws here and ends as INVALID.
				return (MVCode)Enum.Parse(typeof(MVCode), text, true);
			}
			catch
			{
				// parsing did not yield MVCode -so: continue on with tolerant parsing
			}

		#endregion

		#region " Attempt Mapping of Requested on Possibly Invalid MV Code "

			// This function should be natural and allow a workable
			// code to come from a variety of weird names and/or abbreviations.
			// However, this more tolerant behavior shouldn't be something that
			// should be relied on if the system is properly operating -BUT-
			// if there is a problem then the tolerance could save a dead lab.

			if (text.Equals("Uw", StringComparison.OrdinalIgnoreCase))
				return MVCode.RH__PCT;
			// For unit-less abbreviations, setSIunitIfUnknown picks the SI variant when true and
			// the imperial variant when false; codes with only one unit ignore it.
			if (text.Equals("Tx", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.TEMP__DEG_C : MVCode.TEMP__DEG_F;
			if (text.Equals("Td", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.Td__DEG_C : MVCode.Td__DEG_F;
			if (text.Equals("Tf", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.TdTf__DEG_C : MVCode.TdTf__DEG_F;
			if (text.Equals("Tw", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.Tw__DEG_C : MVCode.Tw__DEG_F;
			if (text.Equals("C", StringComparison.OrdinalIgnoreCase) ||
				text.Equals("Cx", StringComparison.OrdinalIgnoreCase))
				return MVCode.CO2_MEAN__PPM;
			if (text.Equals("V", StringComparison.OrdinalIgnoreCase) ||
				text.Equals("Vx", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.V__M_PER_SEC : MVCode.V__FT_PER_MIN;
			if (text.Equals("Ex", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.e__MBAR : MVCode.e__PSI;
			if (text.Equals("Rx", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.r__G_KG : MVCode.r__G_LB;
			if (text.Equals("DV", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.dv__G_M3 : MVCode.dv__G_FT3;
			if (text.Equals("Hx", StringComparison.OrdinalIgnoreCase))
				return setSIunitIfUnknown ? MVCode.h__KJ_KG : MVCode.h__BTU_LB;
			if (text.Equals("Aw", StringComparison.OrdinalIgnoreCase))
				return MVCode.Aw__1;
			if (text.Equals("PS", StringComparison.OrdinalIgnoreCase))
				return MVCode.PctS__PCT;
			if (text.Equals("Wv", StringComparison.OrdinalIgnoreCase))
				return MVCode.Wv__PPM;
			if (text.Equals("Xm", StringComparison.OrdinalIgnoreCase) ||
				text.Equals("Xk", StringComparison.OrdinalIgnoreCase))
				return MVCode.X__PPM;

		#endregion

				// Reached only when neither the enum name nor any abbreviation matched.
				return MVCode.INVALID;
		}

		public static void Add(IList<MVCode> mvCodes, string itemsToAdd)
		{
			Modify(mvCodes, itemsToAdd, true);
		}

		public static void Remove(IList<MVCode> mvCodes, string itemsToRemove)
		{
			Modify(mvCodes, itemsToRemove, false);
		}

		private static void Modify(IList<MVCode> mvCodes, string itemsToProcess, bool adding)
		{
			// A null list or null text leaves the list untouched rather than throwing.
			if ((mvCodes == null) || (itemsToProcess == null))
				return;

			// Commas, semicolons and pipes all separate items, and empty entries are skipped, so
			// "Tx,,Td" yields two items.
			string[] items = itemsToProcess.Split(new Char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

			foreach (string item in items)
			{
				MVCode code = MVCodeHelper.ParseSafe(item);
				// One item is tried both as a single code and as a class; when both match, the
				// code and every code of the class are processed.
				MVClass mv_class = MVClassHelper.ParseSafe(item);

				if (code != MVCode.INVALID)
				{
					// Adding skips codes already present, so a list built only through Add holds
					// no duplicates.
					if (adding && !mvCodes.Contains(code))
						mvCodes.Add(code);

					// Remove deletes only the first occurrence, so one copy is left if the list
					// already held duplicates.
					if (!adding && mvCodes.Contains(code))
						mvCodes.Remove(code);
				}

				if (mv_class != MVClass.INVALID)
				{
					IEnumerator<MVCode> class_codes = MVEnumerator.GetCodesOfClass(mv_class);

					while (class_codes.MoveNext())
					{
						MVCode class_code = class_codes.Current;

						// INVALID codes returned for a class are never added or removed.
						if (class_code != MVCode.INVALID)
						{
							if (adding && !mvCodes.Contains(class_code))
								mvCodes.Add(class_code);

							if (!adding && mvCodes.Contains(class_code))
								mvCodes.Remove(class_code);
						}
					}
				}
			}
		}
	}
}
