/*
 * Holds the printer, protocol, timing, BLE and app options as plain get/set properties, each with
 * LCat, LName and LDesc attributes. The attributes carry localisation keys: ps.cat.* for the
 * group, ps.X for the name and ps.X.d for the description. A new instance carries the working
 * defaults. SettingsForm hands the instance to a PropertyGrid through LocWrapper.Wrap, so the grid
 * edits these properties directly.
 */
using System.ComponentModel;

namespace RollSmith;

/// <summary>
/// Printer and protocol options, shown in the settings grid. The defaults print on a D110.
/// </summary>
internal sealed class ProtocolSettings
{
    /// <summary>
    /// A field, not a property: ApplySettings copies every public property by reflection.
    /// </summary>
    public static readonly ProtocolSettings Default = new();

    /// <summary>
    /// The default of 8 dots per millimetre is about 203 dpi (8 × 25.4 = 203.2).
    /// </summary>
    [LCat("ps.cat.printer"), LName("ps.DotsPerMm"), LDesc("ps.DotsPerMm.d")]
    public double DotsPerMm { get; set; } = 8;

    [LCat("ps.cat.printer"), LName("ps.LabelType"), LDesc("ps.LabelType.d")]
    public int LabelType { get; set; } = 1;

    [LCat("ps.cat.protocol"), LName("ps.StartVariant"), LDesc("ps.StartVariant.d")]
    public StartPrintVariant StartVariant { get; set; } = StartPrintVariant.Simple;

    [LCat("ps.cat.protocol"), LName("ps.SendAllowPrintClear"), LDesc("ps.SendAllowPrintClear.d")]
    public bool SendAllowPrintClear { get; set; }

    /// <summary>
    /// CoreTests prints with these defaults, and its dimension packet comes out as 0,2,0,16,0,2.
    /// That is rows (2), width (16) and copies (2) as big-endian 16-bit numbers, in that order.
    /// </summary>
    [LCat("ps.cat.protocol"), LName("ps.DimensionOrder"), LDesc("ps.DimensionOrder.d")]
    public DimensionOrder DimensionOrder { get; set; } = DimensionOrder.RowsThenColumns;

    [LCat("ps.cat.protocol"), LName("ps.DimensionWithCopies"), LDesc("ps.DimensionWithCopies.d")]
    public bool DimensionWithCopies { get; set; } = true;

    [LCat("ps.cat.protocol"), LName("ps.SendSetQuantity"), LDesc("ps.SendSetQuantity.d")]
    public bool SendSetQuantity { get; set; }

    [LCat("ps.cat.protocol"), LName("ps.UseEmptyRowCommand"), LDesc("ps.UseEmptyRowCommand.d")]
    public bool UseEmptyRowCommand { get; set; } = true;

    [LCat("ps.cat.timing"), LName("ps.ResponseTimeoutMs"), LDesc("ps.ResponseTimeoutMs.d")]
    public int ResponseTimeoutMs { get; set; } = 3000;

    [LCat("ps.cat.timing"), LName("ps.RowDelayMs"), LDesc("ps.RowDelayMs.d")]
    public int RowDelayMs { get; set; }

    [LCat("ps.cat.timing"), LName("ps.StatusPollSeconds"), LDesc("ps.StatusPollSeconds.d")]
    public int StatusPollSeconds { get; set; } = 30;

    [LCat("ps.cat.ble"), LName("ps.ScanSeconds"), LDesc("ps.ScanSeconds.d")]
    public int ScanSeconds { get; set; } = 5;

    [LCat("ps.cat.ble"), LName("ps.WriteChunkSize"), LDesc("ps.WriteChunkSize.d")]
    public int WriteChunkSize { get; set; }

    [LCat("ps.cat.ble"), LName("ps.BleWriteWithResponse"), LDesc("ps.BleWriteWithResponse.d")]
    public bool BleWriteWithResponse { get; set; }

    [LCat("ps.cat.app"), LName("ps.AllowParallelPrint"), LDesc("ps.AllowParallelPrint.d")]
    public bool AllowParallelPrint { get; set; }

    [LCat("ps.cat.app"), LName("ps.ShowAdvancedMenu"), LDesc("ps.ShowAdvancedMenu.d")]
    public bool ShowAdvancedMenu { get; set; }

    [LCat("ps.cat.app"), LName("ps.LogAllRows"), LDesc("ps.LogAllRows.d")]
    public bool LogAllRows { get; set; }
}
