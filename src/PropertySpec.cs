/*
 * Describes one camera property: its current value, metadata, optional range, default and list of
 * selectable values, all settable after construction. ToString turns it into a multi-line report
 * with one label per line. Labels are padded so the values form a column, and rows for unset
 * options or false flags are left out.
 */
using System.Text;

namespace GARTARO.CameraSdk
{
    public class PropertySpec
    {
        /// <summary>
        /// Starts at uint.MaxValue until an ID is assigned.
        /// </summary>
        public uint Id { get; set; } = uint.MaxValue;
        public PropertyValue Value { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other flags, which start false.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool ReadOnly { get; set; }
        public PropertyValue[] ValueMapper { get; set; }
        public PropertyRange Range { get; set; }
        public PropertyUserLevel UserLevel { get; set; }
        public bool SelectOnly { get; set; }
        public bool DisplayAsHex { get; set; }
        public bool RefreshRequired { get; set; }
        public uint DisplayIndex { get; set; }
        public string UnitString { get; set; }
        public string Description { get; set; }
        public PropertyValue Default { get; set; }


        /// <summary>
        /// Value must be set before calling, since its Type and text are printed without any check.
        /// </summary>
        public override string ToString()
        {
            var desc = new StringBuilder();
            // Pads each label on the right to 16 characters so every value starts in the same
            // column.
            var frmt = "{0,-16}";
            desc.Append(string.Format(frmt, "ID:"));
            desc.AppendLine(Id.ToString());
            desc.Append(string.Format(frmt, "Name/String:"));
            desc.AppendLine(Name);

            // Skipped for null as well as for empty text, the same as the Unit row below.
            if (Description != null && Description != "")
            {
                desc.Append(string.Format(frmt, "Description:"));
                desc.AppendLine(Description);
            }

            desc.Append(string.Format(frmt, "Group:"));
            desc.AppendLine(GroupName);
            desc.Append(string.Format(frmt, "Read-only:"));
            desc.AppendLine(ReadOnly.ToString());
            desc.Append(string.Format(frmt, "Enabled:"));
            desc.AppendLine(Enabled.ToString());

            if (SelectOnly)
            {
                desc.Append(string.Format(frmt, "Select-only:"));
                desc.AppendLine(SelectOnly.ToString());
            }

            if (DisplayAsHex)
            {
                desc.Append(string.Format(frmt, "Display as Hex:"));
                desc.AppendLine(DisplayAsHex.ToString());
            }

            desc.Append(string.Format(frmt, "Display Index:"));
            desc.AppendLine(DisplayIndex.ToString());

            if (RefreshRequired)
            {
                desc.Append(string.Format(frmt, "Refresh Required:"));
                desc.AppendLine(RefreshRequired.ToString());
            }

            desc.Append(string.Format(frmt, "Type:"));
            desc.AppendLine(Value.Type.ToString());
            desc.Append(string.Format(frmt, "Value:"));
            desc.AppendLine(Value.ToString());

            if (UnitString != null && UnitString != "")
            {
                desc.Append(string.Format(frmt, "Unit:"));
                desc.AppendLine(UnitString);
            }

            // The null-conditional check skips the Min/Max rows when Range is null as well as when
            // Has is false.
            if (Range?.Has == true)
            {
                desc.Append(string.Format(frmt, "Min:"));
                desc.AppendLine(Range.Min.ToString());
                desc.Append(string.Format(frmt, "Max:"));
                desc.AppendLine(Range.Max.ToString());
            }

            if (Default != null)
            {
                desc.Append(string.Format(frmt, "Default:"));
                desc.AppendLine(Default.ToString());
            }

            // Lists every entry with its index; the first sits on the Values: line and each later
            // one is indented by a blank 16-character label, e.g. two entries print "Values:
            // 0: A" and then 16 spaces followed by "1: B".
            if (ValueMapper != null)
            {
                desc.Append(string.Format(frmt, "No of Values:"));
                desc.AppendLine(ValueMapper.Length.ToString());

                desc.Append(string.Format(frmt, "Values:"));
                bool isFirst = true;
                int vcount = 0;
                foreach (var v in ValueMapper)
                {
                    if (!isFirst)
                    {
                        desc.Append(string.Format(frmt, ""));
                    }

                    isFirst = false;
                    desc.AppendLine(vcount.ToString() + ": " + v.ToString());
                    ++vcount;
                }
            }

            return desc.ToString();
        }
    }
}
