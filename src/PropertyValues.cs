/*
 * Defines the small structured payloads a PropertyValue can carry (point, colour, integer and
 * floating area, integer and floating range, rectangle), plus the min/max range attached to a
 * property spec. Each type gives value equality over its fields and a matching hash that folds the
 * fields in order with the same 17-and-multiplier pattern in an unchecked block, so overflow
 * wraps. All but the point also format themselves as short text.
 */
namespace GARTARO.CameraSdk

{ 
    public class ValuePoint
    {
        public int X { get; set; }
        public int Y { get; set; }


        /// <summary>
        /// Equal only to another ValuePoint with the same X and Y; a null or differently typed
        /// object gives false, since as yields null.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ValuePoint;
            if (other != null)
            {
                return X.Equals(other.X) && Y.Equals(other.Y);
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                // Field order matters: the points (1, 2) and (2, 1) get different hashes.
                int hash = 17;
                hash = hash * 486187739 + X.GetHashCode();
                hash = hash * 486187739 + Y.GetHashCode();
                return hash;
            }
        }
    }


    public class ValueColorFloat
    {
        public double Alpha { get; set; }
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ValueColorFloat;

            if (other == null)
            {
                return false;
            }

            // Compares with ==, so a NaN channel makes two colours unequal, unlike the floating
            // area and range types, whose double.Equals treats NaN as equal to NaN.
            if (Alpha == other.Alpha && Red == other.Red &&
                Green == other.Green && Blue == other.Blue)
            {
                return true;
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Alpha.GetHashCode();
                hash = hash * 486187739 + Red.GetHashCode();
                hash = hash * 486187739 + Green.GetHashCode();
                hash = hash * 486187739 + Blue.GetHashCode();
                return hash;
            }
        }


        public override string ToString()
        {
            // Prints the channels in alpha, red, green, blue order, e.g. ARGB(1, 0.5, 0, 0).
            return string.Format("ARGB({0}, {1}, {2}, {3})", Alpha, Red, Green, Blue);
        }
    }
    

    public class ValueArea
    {
        public int Width { get; set; }
        public int Height { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ValueArea;
            if (other != null)
            {
                return Width.Equals(other.Width) && Height.Equals(other.Height);
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Width.GetHashCode();
                hash = hash * 486187739 + Height.GetHashCode();
                return hash;
            }
        }


        public override string ToString()
        {
            // E.g. Width 640 and Height 480 print [w=640, h=480].
            return string.Format("[w={0}, h={1}]", Width, Height);
        }
    }


    public class ValueAreaFloat
    {
        public double Width { get; set; }
        public double Height { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ValueAreaFloat;
            if (other != null)
            {
                // double.Equals, so a NaN size matches another NaN here.
                return Width.Equals(other.Width) && Height.Equals(other.Height);
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Width.GetHashCode();
                hash = hash * 486187739 + Height.GetHashCode();
                return hash;
            }
        }


        public override string ToString()
        {
            return string.Format("[w={0}, h={1}]", Width, Height);
        }
    }


    public class ValueRange
    {
        public long Min { get; set; }
        public long Max { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ValueRange;
            if (other != null)
            {
                return Min.Equals(other.Min) && Max.Equals(other.Max);
            }
            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Min.GetHashCode();
                hash = hash * 486187739 + Max.GetHashCode();
                return hash;
            }
        }


        public override string ToString()
        {
            // E.g. Min -3 and Max 7 print (-3...7).
            return string.Format("({0}...{1})", Min, Max);
        }
    }


    public class ValueRangeFloat
    {
        public double Min { get; set; }
        public double Max { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as ValueRangeFloat;
            if (other != null)
            {
                return Min.Equals(other.Min) && Max.Equals(other.Max);
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Min.GetHashCode();
                hash = hash * 486187739 + Max.GetHashCode();
                return hash;
            }
        }


        public override string ToString()
        {
            return string.Format("({0}...{1})", Min, Max);
        }
    }


    public class ValueRect
    {
        /// <summary>
        /// Both parts start as zeroed objects, so a default-constructed rectangle can be compared,
        /// hashed and printed.
        /// </summary>
        public ValuePoint Pos { get; set; } = new ValuePoint();
        public ValueArea Size { get; set; } = new ValueArea();


        public override bool Equals(object obj)
        {
            var other = obj as ValueRect;
            if (other != null)
            {
                // Delegates to the point and area comparisons, so equal rectangles need a matching
                // position and size.
                return Pos.Equals(other.Pos) && Size.Equals(other.Size);
            }

            return false;
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Pos.GetHashCode();
                hash = hash * 486187739 + Size.GetHashCode();
                return hash;
            }
        }


        public ValueRect()
        {
        }

        /// <summary>
        /// Builds fresh point and area objects, replacing the ones from the initializers.
        /// </summary>
        public ValueRect(int x, int y, int w, int h)
        {
            Pos = new ValuePoint() { X = x, Y = y };
            Size = new ValueArea() { Width = w, Height = h };
        }


        public override string ToString()
        {
            // Doubled braces are literal braces in string.Format, e.g. new ValueRect(1, 2, 3, 4)
            // prints { (1, 2), (3, 4) }.
            return string.Format("{{ ({0}, {1}), ({2}, {3}) }}", Pos.X, Pos.Y, Size.Width, Size.Height);
        }
    }


    /// <summary>
    /// Optional bounds for a property; Min and Max count only while Has is true.
    /// </summary>
    public class PropertyRange
    {
        public bool Has { get; set; }
        public PropertyValue Min { get; set; }
        public PropertyValue Max { get; set; }


        public override bool Equals(object obj)
        {
            var other = obj as PropertyRange;
            if (other == null)
            {
                return false;
            }

            // With Has set, both bounds must be equal too; without it the bounds are ignored, so
            // two ranges with Has false are equal whatever Min and Max hold.
            if (Has)
            {
                return (Has == other.Has) && (Min.Equals(other.Min)) && (Max.Equals(other.Max));
            }
            else
            {
                return (Has == other.Has);
            }
        }


        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 486187739 + Has.GetHashCode();
                // Bounds are hashed only when Has is true, which keeps the hash consistent with
                // Equals.
                if (Has)
                {
                    hash = hash * 486187739 + Min.GetHashCode();
                    hash = hash * 486187739 + Max.GetHashCode();
                }
                return hash;
            }
        }
    }
}
