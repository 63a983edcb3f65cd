/*
 * Wraps a single typed camera property value. The PropertyType chosen at construction decides
 * which of the nullable or object slots holds the payload, and equality, hashing, text and
 * conversions all switch on that type. Implicit conversions build values from plain C# numbers,
 * bools, strings and enums, and explicit conversions read them back, throwing SdkException when
 * the stored type differs. The == and != operators handle null operands first and then defer to
 * Equals(PropertyValue).
 */
using System;


namespace GARTARO.CameraSdk
{
    /// <summary>
    /// The PropertyValue represents a generic property, a value,
    /// it can be of different type(s). You need to cast to the
    /// proper type to fetch the current value.
    /// </summary>
    public class PropertyValue : IEquatable<PropertyValue>
    {
        public PropertyValue(PropertyType type)
        {
            Type = type;
        }


        /// <summary>
        /// Fixed at construction; it selects which of the value slots below is meaningful.
        /// </summary>
        public PropertyType Type { get; }
        /// <summary>
        /// Shared slot for Bool, every integer kind, Enum and Time; UInt64 values are kept as their
        /// long bit pattern.
        /// </summary>
        public long? IntValue { get; set; }
        public double? FloatValue { get; set; }
        public string StringValue { get; set; }
        public ValuePoint PointValue { get; set; }
        public ValueColorFloat ColorValue { get; set; }
        public ValueArea AreaValue { get; set; }
        public ValueAreaFloat AreaFloatValue { get; set; }
        public ValueRect RectValue { get; set; }
        public ValueRange RangeValue { get; set; }
        public ValueRangeFloat RangeFloatValue { get; set; }
        /// <summary>
        /// Settable only inside the assembly; it is the display text for Enum values and the
        /// ToString fallback for types without their own text form.
        /// </summary>
        public string PresentationString { get; internal set; }
        public int? IconId { get; internal set; }
        public static int kTrue  = 1;
        public static int kFalse = 0;


        /// <summary>
        /// Mixes the Type hash with the hash of the one slot that type uses, multiplying in an
        /// unchecked block so overflow wraps instead of throwing; the other slots are ignored,
        /// matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Type.GetHashCode();
                switch (Type)
                {
                    case PropertyType.Undefined:
                        break;
                    case PropertyType.Bool:
                    case PropertyType.Int32:
                    case PropertyType.UInt32:
                    case PropertyType.Int64:
                    case PropertyType.UInt64:
                    case PropertyType.Enum:
                    case PropertyType.Time:
                        hash = hash * 486187739 + IntValue.GetHashCode();
                        break;
                    case PropertyType.Float64:
                        hash = hash * 486187739 + FloatValue.GetHashCode();
                        break;
                    case PropertyType.String:
                        // When StringValue is null the lifted sum is null and the whole hash
                        // becomes 23, so every null-string value hashes alike.
                        hash = (hash * 486187739 + StringValue?.GetHashCode()) ?? 23;
                        break;
                    case PropertyType.Point:
                        hash = hash * 486187739 + PointValue.GetHashCode();
                        break;
                    case PropertyType.Area:
                        hash = hash * 486187739 + AreaValue.GetHashCode();
                        break;
                    case PropertyType.AreaFloat:
                        hash = hash * 486187739 + AreaFloatValue.GetHashCode();
                        break;
                    case PropertyType.Rect:
                        hash = hash * 486187739 + RectValue.GetHashCode();
                        break;
                    case PropertyType.ColorRGBFloat:
                    case PropertyType.ColorARGBFloat:
                        hash = hash * 486187739 + ColorValue.GetHashCode();
                        break;
                    case PropertyType.Range:
                        hash = hash * 486187739 + RangeValue.GetHashCode();
                        break;
                    case PropertyType.RangeFloat:
                        hash = hash * 486187739 + RangeFloatValue.GetHashCode();
                        break;
                }
                return hash;
            }
        }

        public override bool Equals(object o)
        {
            if (o is PropertyValue)
            {
                var t = (PropertyValue) o;
                return (Equals(t));
            }

            return false;
        }


        /// <summary>
        /// Compares only values of the same Type, and only the slot that type uses.
        /// </summary>
        public bool Equals(PropertyValue another)
        {
            if ((object)another == null)
            {
                return false;
            }

            if (another.Type != Type)
            {
                return false;
            }

            // Rejects Type values that are not named members of PropertyType, e.g. an integer cast
            // to the enum, before the switch runs.
            if (!Enum.IsDefined(typeof(PropertyType), Type))
            {
                throw new ArgumentOutOfRangeException(string.Format("Invalid PropertyType for PropertyValue: {0}", Type));
            }

            switch (Type)
            {
                // Two Undefined values are never equal, not even one compared with itself.
                case PropertyType.Undefined:
                    return false;

                case PropertyType.Bool:
                case PropertyType.Int32:
                case PropertyType.UInt32:
                case PropertyType.Int64:
                case PropertyType.UInt64:
                case PropertyType.Enum:
                case PropertyType.Time:
                    // Lifted comparison: two unset IntValues are equal, while an unset one never
                    // equals a set one.
                    return (another.IntValue == IntValue);

                case PropertyType.Float64:
                    // Uses ==, so a NaN never equals another NaN.
                    return (another.FloatValue == FloatValue);

                case PropertyType.String:
                    // Ordinal comparison when the other string is non-null; otherwise the values
                    // are equal only if both strings are null.
                    return (another.StringValue?.Equals(StringValue) ?? another.StringValue == StringValue);

                case PropertyType.Point:
                    return another.PointValue.Equals(PointValue);

                case PropertyType.Area:
                    return another.AreaValue.Equals(AreaValue);

                case PropertyType.AreaFloat:
                    return another.AreaFloatValue.Equals(AreaFloatValue);

                case PropertyType.Rect:
                    return another.RectValue.Equals(RectValue);

                case PropertyType.ColorRGBFloat:
                case PropertyType.ColorARGBFloat:
                    return another.ColorValue.Equals(ColorValue);

                case PropertyType.Range:
                    return another.RangeValue.Equals(RangeValue);

                case PropertyType.RangeFloat:
                    return another.RangeFloatValue.Equals(RangeFloatValue);

                // Reached only for a defined PropertyType member that is not listed above.
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unhandled PropertyType for PropertyValue: {0}", Type));
            }
        }

        
        /// <summary>
        /// Two nulls are equal, exactly one null is unequal, and otherwise Equals decides; the
        /// object casts keep these null checks from calling this operator again.
        /// </summary>
        public static bool operator ==(PropertyValue a, PropertyValue b)
        {
            if (((object) a == null) && ((object) b == null))
            {
                return true;
            }
            if (((object) a == null) ^ ((object) b == null))
            {
                return false;
            }
            return a.Equals(b);
        }


        /// <summary>
        /// Mirrors == with the same null handling and returns the opposite result.
        /// </summary>
        public static bool operator !=(PropertyValue a, PropertyValue b)
        {
            if (((object) a == null) && ((object) b == null))
            {
                return false;
            }
            if (((object) a == null) || ((object) b == null))
            {
                return true;
            }
            return !(a.Equals(b));
        }


        /// <summary>
        /// Bool prints True for any IntValue except kFalse, including an unset one, because null ==
        /// 0 is false; e.g. an Enum with IntValue 3 prints "[3] = " followed by PresentationString.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case PropertyType.Bool:
                    return (IntValue == kFalse) ? "False" : "True";
                case PropertyType.Int32:
                case PropertyType.UInt32:
                case PropertyType.Int64:
                    return IntValue.ToString();
                case PropertyType.Time:
                case PropertyType.UInt64:
                    // unsigned; an unset value prints empty text, as for the other integer types
                    return ((ulong?)IntValue).ToString();
                case PropertyType.Enum:
                    return $"[{IntValue}] = {PresentationString}";
                case PropertyType.Float64:
                    return FloatValue.ToString();
                case PropertyType.String:
                    return StringValue;
                case PropertyType.Undefined:
                    // Undefined falls back to "?" and the structured types fall back to empty text
                    // when no PresentationString is set.
                    return PresentationString ?? "?";
                default:
                    return PresentationString ?? "";
            }
        }


        /// <summary>
        /// Only the numeric value survives, not the enum type itself; Convert.ToInt64 throws
        /// OverflowException for an enum value above long.MaxValue.
        /// </summary>
        public static implicit operator PropertyValue(Enum e)
        {
            return new PropertyValue(PropertyType.Enum) { IntValue = Convert.ToInt64(e) };
        }


        /// <summary>
        /// Stores 1 or 0, the same numbers as kTrue and kFalse.
        /// </summary>
        public static implicit operator PropertyValue(bool v)
        {
            return new PropertyValue(PropertyType.Bool) { IntValue = (v ? 1 : 0) };
        }


        public static implicit operator PropertyValue(int v)
        {
            return new PropertyValue(PropertyType.Int32) {IntValue = v};
        }


        public static implicit operator PropertyValue(long v)
        {
            return new PropertyValue(PropertyType.Int64) { IntValue = v };
        }


        public static implicit operator PropertyValue(uint v)
        {
            return new PropertyValue(PropertyType.UInt32) { IntValue = v };
        }


        /// <summary>
        /// The cast to long wraps in an unchecked context, e.g. ulong.MaxValue is stored as -1, and
        /// the ulong conversion below turns it back into 18446744073709551615.
        /// </summary>
        public static implicit operator PropertyValue(ulong v)
        {
            return new PropertyValue(PropertyType.UInt64) { IntValue = (long)v };
        }


        public static implicit operator PropertyValue(double v)
        {
            return new PropertyValue(PropertyType.Float64) { FloatValue = v };
        }


        public static implicit operator PropertyValue(string v)
        {
            return new PropertyValue(PropertyType.String) { StringValue = v };
        }


        /// <summary>
        /// Any IntValue other than kFalse reads as true, so an unset Bool converts to true.
        /// </summary>
        public static explicit operator bool(PropertyValue p)
        {
            if (p.Type != PropertyType.Bool)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return (p.IntValue != kFalse);
        }


        /// <summary>
        /// An unset IntValue reads as 0, and the cast keeps only the low 32 bits of the stored
        /// long.
        /// </summary>
        public static explicit operator int(PropertyValue p)
        {
            if (p.Type != PropertyType.Int32)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return (int)p.IntValue.GetValueOrDefault();
        }


        public static explicit operator long(PropertyValue p)
        {
            if (p.Type != PropertyType.Int64)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return p.IntValue.GetValueOrDefault();
        }


        public static explicit operator uint(PropertyValue p)
        {
            if (p.Type != PropertyType.UInt32)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return (uint)p.IntValue.GetValueOrDefault();
        }


        public static explicit operator ulong(PropertyValue p)
        {
            if (p.Type != PropertyType.UInt64)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return (ulong)p.IntValue.GetValueOrDefault();
        }


        /// <summary>
        /// An unset FloatValue reads as 0.0.
        /// </summary>
        public static explicit operator double(PropertyValue p)
        {
            if (p.Type != PropertyType.Float64)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return p.FloatValue.GetValueOrDefault();
        }


        /// <summary>
        /// Returns StringValue as it is, which may be null.
        /// </summary>
        public static explicit operator string(PropertyValue p)
        {
            if (p.Type != PropertyType.String)
            {
                throw new SdkException(ErrorCode.kErrorPropertyTypeInvalid);
            }

            return p.StringValue;
        }

    }
}
