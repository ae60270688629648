/*
 * Declares the option enumerations for barcodes, layout order and alignment, image conversion,
 * label orientation and rotation, shapes, and print start. Every enum carries the same
 * TypeConverter attribute, so TypeDescriptor-based string conversion of its values goes through
 * LocEnumConverter.
 */
using System.ComponentModel;

namespace RollSmith;

[TypeConverter(typeof(LocEnumConverter))]
public enum BarcodeKind
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering members
    /// in any of these enums changes their underlying numbers.
    /// </summary>
    QrCode,
    DataMatrix,
    Code128,
    Code39,
    Ean13,
    Ean8,
    UpcA
}

[TypeConverter(typeof(LocEnumConverter))]
public enum DimensionOrder
{
    RowsThenColumns,
    ColumnsThenRows
}

[TypeConverter(typeof(LocEnumConverter))]
public enum HAlign
{
    Left,
    Center,
    Right
}

[TypeConverter(typeof(LocEnumConverter))]
public enum VAlign
{
    Top,
    Middle,
    Bottom
}

[TypeConverter(typeof(LocEnumConverter))]
public enum ImageMode
{
    Threshold,
    Dither,
    DitherCrisp
}

[TypeConverter(typeof(LocEnumConverter))]
public enum LabelOrientation
{
    Landscape,
    Portrait
}

[TypeConverter(typeof(LocEnumConverter))]
public enum LabelRotation
{
    R0,
    R90,
    R180,
    R270
}

[TypeConverter(typeof(LocEnumConverter))]
public enum OrientationOutsideMode
{
    Ask,
    Keep,
    Center
}

[TypeConverter(typeof(LocEnumConverter))]
public enum QrLevel
{
    L,
    M,
    Q,
    H
}

[TypeConverter(typeof(LocEnumConverter))]
public enum ShapeKind
{
    Rectangle,
    Line,
    Ellipse
}

[TypeConverter(typeof(LocEnumConverter))]
public enum StartPrintVariant
{
    Simple,
    Extended
}
