/*
 * Declares the native entry points of one library that report device identity, firmware and
 * battery-cell data, called directly through P/Invoke. Text getters come in pairs bound to one
 * export: one form passes a raw pointer, the other a StringBuilder buffer, and both pass a length
 * by reference so the native side can read and update it. GetEcVersion and GetCellType return
 * numbers instead of text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ST1AppDeviceSettings.Models
{
	class NativeDllInfo
	{
		/// <summary>
		/// Given without a file extension, so the runtime's usual library search finds the file
		/// when one of these methods is first called.
		/// </summary>
		const string DLL_NAME = "ST1DllInfo";

		/// <summary>
		/// Constants to compare against the value GetCellType writes through pwCellType.
		/// </summary>
		internal const ushort CELL_TYPE_NONE = 0x0000;
		internal const ushort CELL_TYPE_SW = 0x7411;
		internal const ushort CELL_TYPE_QU = 0x0006;
		internal const ushort CELL_TYPE_UNKNOWN = 0xffff;

		/// <summary>
		/// With an IntPtr argument no text buffer is marshalled, only the pointer value; Ansi
		/// applies to the StringBuilder forms, whose text is single-byte characters.
		/// </summary>
		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetSerialNumber(IntPtr setToZero, ref uint pdwStrLen);

		/// <summary>
		/// The StringBuilder needs room for the text the native side writes; pdwStrLen is passed by
		/// reference, so its value after the call comes from the native side.
		/// </summary>
		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetSerialNumber")]
		internal static extern bool GetSerialNumber(StringBuilder pSerialNumber, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetModelNumber(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetModelNumber")]
		internal static extern bool GetModelNumber(StringBuilder pModelNumber, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetUuid(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetUuid")]
		internal static extern bool GetUuid(StringBuilder pUuid, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetBiosProductName(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetBiosProductName")]
		internal static extern bool GetBiosProductName(StringBuilder pBiosProductName, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetBiosVersion(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetBiosVersion")]
		internal static extern bool GetBiosVersion(StringBuilder pBiosVersion, ref uint pdwStrLen);

		/// <summary>
		/// Writes a ushort through out rather than a text buffer, so no length argument is needed.
		/// </summary>
		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetEcVersion(out ushort pwEcVersion);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetBoardRev(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetBoardRev")]
		internal static extern bool GetBoardRev(StringBuilder pBoardRev, ref uint pdwStrLen);

		// 0: no battery, 65535: not initialized yet
		[DllImport(DLL_NAME)]
		internal static extern bool GetCellType(ref ushort pwCellType);

		/// <summary>
		/// Follows the same pointer and StringBuilder pairing as the other text getters.
		/// </summary>
		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetOriginalOsVersion(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetOriginalOsVersion")]
		internal static extern bool GetOriginalOsVersion(StringBuilder pOriginalOsVersion, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
		internal static extern bool GetPatchOsVersion(IntPtr setToZero, ref uint pdwStrLen);

		[DllImport(DLL_NAME, CharSet = CharSet.Ansi, EntryPoint = "GetPatchOsVersion")]
		internal static extern bool GetPatchOsVersion(StringBuilder pPatchOsVersion, ref uint pdwStrLen);
	}
}
