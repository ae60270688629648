using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Windows.Forms.Design;

namespace RollSmith;

/// <summary>Marks a numeric property that the grid edits with a <see cref="SliderEditor"/>.</summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class SliderRangeAttribute : Attribute
{
    public SliderRangeAttribute(double min, double max)
    {
        Min = min;
        Max = max;
    }

    public double Min { get; }
    public double Max { get; }
}

/// <summary>
/// Drop-down slider for a numeric property marked [SliderRange]. The value is written while the
/// slider moves, so the canvas can repaint live.
/// </summary>
internal sealed class SliderEditor : UITypeEditor
{
    /// <summary>Raised on every slider move.</summary>
    public static event Action? LiveChanged;

    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext? context) => UITypeEditorEditStyle.DropDown;

    public override object? EditValue(ITypeDescriptorContext? context, IServiceProvider? provider, object? value)
    {
        var svc = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
        var prop = context?.PropertyDescriptor;
        var range = prop?.Attributes.OfType<SliderRangeAttribute>().FirstOrDefault();
        if (svc is null || prop is null || range is null || value is null) return value;

        var type = prop.PropertyType;
        var current = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        // Whole-number types move in steps of one, the others in tenths.
        int scale = type == typeof(int) ? 1 : 10;
        using var bar = new TrackBar
        {
            Minimum = (int)Math.Round(range.Min * scale),
            Maximum = (int)Math.Round(range.Max * scale),
            TickStyle = TickStyle.None,
            Width = 200
        };
        bar.Value = Math.Clamp((int)Math.Round(current * scale), bar.Minimum, bar.Maximum);
        object result = value;
        bar.ValueChanged += (_, _) =>
        {
            result = Convert.ChangeType((double)bar.Value / scale, type, CultureInfo.InvariantCulture);
            prop.SetValue(context!.Instance, result);
            LiveChanged?.Invoke();
        };
        svc.DropDownControl(bar);
        return result;
    }
}
