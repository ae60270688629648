/*
 * Defines the records exchanged with the printer: scanned rolls, device details, a page of packed
 * 1-bit rows with its settings, and progress reports. When the device refuses a job,
 * PrinterErrorException keeps its code and page counts and builds its message once, in the
 * constructor, through Describe.
 */
using System;
using System.IO;

namespace RollSmith;

/// <summary>One scanned label roll and how much of it has been consumed.</summary>
internal sealed record RollInfo(string Barcode, string Serial, int Total, int Used, int Type) {
    /// <summary>
    /// Clamped at zero, so overuse never gives a negative count; Total 200 and Used 230 give 0.
    /// </summary>
    public int Remaining => Math.Max(0, Total - Used);
}

/// <summary>
/// What the printer reports about itself: model, software and hardware versions, serial,
/// battery level and auto-shutdown time when known.
/// </summary>
internal sealed record DeviceInfo(string Model, string Software, string Hardware, string Serial,
    int? Battery, int? ShutdownMinutes);

/// <summary>
/// One monochrome page to print, as rows of pixel bytes, with its print settings.
/// </summary>
internal sealed record PrintJob(
    byte[][] Rows,   // byte[heightPx][(widthPx + 7) / 8], 1 bit per pixel
    int WidthPx,
    int Density,
    int LabelType,
    int Copies       // number of pages (copies of the same image)
);

/// <summary>
/// The printer refused (or paused) the job. The message explains it in plain words;
/// <see cref="Code"/> is the device's error code for anything that wants to branch without parsing text.
/// </summary>
internal sealed class PrinterErrorException : IOException {
    public int Code { get; }
    /// Pages still printed when the job was refused (-1 when it never started).
    public int PagesDone { get; }
    /// The job's total page count, for the same message ("3 of 10 copies printed").
    public int Copies { get; }

    public PrinterErrorException(int code, int pagesDone, int copies)
        : base(Describe(code, pagesDone, copies)) {
        Code = code;
        PagesDone = pagesDone;
        Copies = copies;
    }

    /// <summary>
    /// Static because it runs inside the base constructor call, before the instance exists.
    /// </summary>
    public static string Describe(int code, int pagesDone, int copies) {
        string problem, reason;
        switch (code) {
            case 0:
                problem = "err.printer.coverOrRoll"; break;
            case 1:
                problem = "err.printer.cover"; break;
            case 2:
            // Codes 2 and 8 share one key; any other unlisted code, negatives included, falls to
            // the unknown key.
            case 8:
                problem = "err.printer.paper"; break;
            case 6:
                problem = "err.printer.refused"; break;
            case 9:
                problem = "err.printer.busy"; break;
            default:
                problem = "err.printer.unknown"; break;
        }
        reason = Loc.T(problem, code);
        // The count is added only when some pages printed and several were wanted; pagesDone 3 of
        // 10 adds it, while pagesDone -1 or copies 1 does not.
        if (pagesDone > 0 && copies > 1) reason += " " + Loc.T("err.printer.done", pagesDone, copies);
        return reason;
    }
}

/// <summary>Print progress: percent, a text key and its format arguments.</summary>
internal sealed record PrintProgress(int Percent, string Key, object[]? Args);
