/*
 * Tests property reading and writing on a USB camera, plus the PropertyValue type on its own.
 * Specs fetches one spec per property id, and the tests pick a representative spec of each type
 * from that list. Reads are checked against each spec's value and its labelled ToString layout.
 * Writes are checked for each type, together with the error codes for an unknown id, a wrong type,
 * a read-only property, a value out of range and an unknown enum member. The last test needs no
 * camera and covers equality, strict casts and printing per type.
 */
using System.Collections.Generic;
using System.Linq;
using GARTARO.CameraSdk;
using Xunit;

namespace GARTARO.CameraSdk.Tests
{
    public class PropertyTests
    {
        /// <summary>
        /// Only the ordinal of an enum reaches the camera, so Third arrives as 2.
        /// </summary>
        private enum Preset
        {
            First,
            Second,
            Third
        }

        /// <summary>
        /// Keeps the id order, which the next test compares against GetAllPropertyIds.
        /// </summary>
        private static List<PropertySpec> Specs(Camera camera)
        {
            return camera.GetAllPropertyIds().Select(camera.GetPropertySpec).ToList();
        }

        [Fact]
        public void PropertiesAndTheirSpecificationsAreRead()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                List<PropertySpec> specs = Specs(camera);
                Assert.Equal(camera.GetAllPropertyIds(), specs.Select(s => s.Id));
                foreach (PropertySpec spec in specs)
                {
                    Assert.Equal(spec.Value, camera.GetProperty(spec.Id));
                    Assert.False(string.IsNullOrEmpty(spec.Name));
                }

                // The ToString checks include the label padding, so the column widths must match
                // exactly.
                PropertySpec ranged = specs.First(s => s.Value.Type == PropertyType.Int32 && s.Range != null);
                string text = ranged.ToString();
                Assert.Contains("Name/String:    " + ranged.Name, text);
                Assert.Contains("Type:           Int32", text);
                Assert.Contains("Min:            " + ranged.Range.Min, text);
                Assert.Contains("Max:            " + ranged.Range.Max, text);
                Assert.Contains("Unit:           " + ranged.UnitString, text);

                // Single fails unless exactly one Enum property exists.
                PropertySpec enumerated = specs.Single(s => s.Value.Type == PropertyType.Enum);
                // ValueMapper is indexed by an enum value's integer, so the default's IntValue
                // selects its own label.
                PropertyValue label = enumerated.ValueMapper[(int)enumerated.Default.IntValue];
                Assert.False(string.IsNullOrEmpty(label.PresentationString));
                // Enum values print as "[n] = label".
                Assert.Equal($"[{label.IntValue}] = {label.PresentationString}", enumerated.Default.ToString());
                Assert.Contains("Default:        " + enumerated.Default, enumerated.ToString());
                Assert.Contains("No of Values:   " + enumerated.ValueMapper.Length, enumerated.ToString());
                // Mapper entries are listed indented under their index.
                Assert.Contains("                1: " + enumerated.ValueMapper[1], enumerated.ToString());

                PropertyValue rect = specs.Single(s => s.Value.Type == PropertyType.Rect).Value;
                Assert.Equal(rect.RectValue.ToString(), rect.ToString());

                // GetPropertySpec does not throw for an unknown id; it returns a spec whose value
                // is Undefined and prints "?", unlike SetProperty.
                PropertySpec missing = camera.GetPropertySpec(0xDEAD);
                Assert.Equal(PropertyType.Undefined, missing.Value.Type);
                Assert.Equal("?", missing.Value.ToString());
            }
        }

        [Fact]
        public void PropertiesAreSetWithinTheirRules()
        {
            using (Camera camera = Camera.OpenUsbCamera())
            {
                List<PropertySpec> specs = Specs(camera);
                PropertySpec flag = specs.First(s => s.Value.Type == PropertyType.Bool && !s.ReadOnly);
                PropertySpec number = specs.First(s => s.Value.Type == PropertyType.Int32 && !s.ReadOnly);
                PropertySpec real = specs.First(s => s.Value.Type == PropertyType.Float64 && !s.ReadOnly);
                PropertySpec text = specs.First(s => s.Value.Type == PropertyType.String && !s.ReadOnly);
                PropertySpec choice = specs.First(s => s.Value.Type == PropertyType.Enum && !s.ReadOnly);
                PropertySpec area = specs.First(s => s.Value.Type == PropertyType.Rect && !s.ReadOnly);
                PropertySpec readOnly = specs.First(s => s.ReadOnly);

                // The flag is inverted so that the read-back can only pass if the write happened.
                bool wasSet = (bool)flag.Value;
                camera.SetProperty(flag.Id, !wasSet);
                Assert.Equal(!wasSet, (bool)camera.GetProperty(flag.Id));
                // Max itself is accepted, while Max + 1 is refused below, so the upper bound is
                // inclusive.
                camera.SetProperty(number.Id, (int)number.Range.Max.IntValue);
                Assert.Equal(number.Range.Max, camera.GetPropertySpec(number.Id).Value);
                camera.SetProperty(real.Id, 1.25);
                Assert.Equal(1.25, (double)camera.GetProperty(real.Id));
                // Non-ASCII characters check that text keeps its characters on the way to the
                // camera and back.
                camera.SetProperty(text.Id, "Ünïcode text");
                Assert.Equal("Ünïcode text", (string)camera.GetProperty(text.Id));
                camera.SetProperty(choice.Id, Preset.Third);
                PropertyValue chosen = camera.GetProperty(choice.Id);
                Assert.Equal(2, chosen.IntValue);
                Assert.Equal(choice.ValueMapper[2].PresentationString, chosen.PresentationString);
                var rect = new ValueRect(10, 20, 30, 40);
                // A rectangle is passed as an explicit Rect PropertyValue with RectValue set.
                camera.SetProperty(area.Id, new PropertyValue(PropertyType.Rect) { RectValue = rect });
                Assert.Equal(rect, camera.GetPropertySpec(area.Id).Value.RectValue);

                var notFound = Assert.Throws<SdkException>(() => camera.SetProperty(0xDEAD, 1));
                Assert.Equal(ErrorCode.kErrorPropertyNotFound, notFound.ErrorCode);
                // The message names the id in lowercase hexadecimal.
                Assert.Contains("0xdead", notFound.ErrorMessage);
                var wrongType = Assert.Throws<SdkException>(() => camera.SetProperty(number.Id, "7"));
                Assert.Equal(ErrorCode.kErrorPropertyWrongType, wrongType.ErrorCode);
                Assert.Contains(number.Name, wrongType.ErrorMessage);
                // Writing back the current value is still refused, so the read-only rule does not
                // depend on the value.
                var notWritable = Assert.Throws<SdkException>(() => camera.SetProperty(readOnly.Id, readOnly.Value));
                Assert.Equal(ErrorCode.kErrorPropertySetFailed, notWritable.ErrorCode);
                Assert.Contains(readOnly.Name, notWritable.ErrorMessage);
                var outOfRange = Assert.Throws<SdkException>(() => camera.SetProperty(number.Id, (int)number.Range.Max.IntValue + 1));
                Assert.Equal(ErrorCode.kErrorPropertySetFailed, outOfRange.ErrorCode);
                var noSuchChoice = Assert.Throws<SdkException>(() => camera.SetProperty(choice.Id, (Preset)99));
                Assert.Equal(ErrorCode.kErrorPropertySetFailed, noSuchChoice.ErrorCode);
                // The refused enum write leaves the earlier value 2 in place.
                Assert.Equal(2, camera.GetProperty(choice.Id).IntValue);
                // A value of Undefined type gives kErrorPropertyUnknownType instead of a
                // wrong-type error.
                Assert.Equal(ErrorCode.kErrorPropertyUnknownType,
                             Assert.Throws<SdkException>(() => camera.SetProperty(number.Id, new PropertyValue(PropertyType.Undefined))).ErrorCode);
            }
        }

        [Fact]
        public void PropertyValuesCompareConvertAndPrintByTheirType()
        {
            // The implicit conversions from int and long produce values of different types.
            PropertyValue int32 = 5;
            PropertyValue int64 = 5L;
            Assert.True(int32 == (PropertyValue)5);
            Assert.Equal(int32.GetHashCode(), ((PropertyValue)5).GetHashCode());
            // Equal numbers of different types compare unequal.
            Assert.True(int32 != int64);
            Assert.False(int32.Equals(null));
            Assert.True((PropertyValue)null == null);
            var undefined = new PropertyValue(PropertyType.Undefined);
            // An Undefined value is not equal even to itself.
            Assert.False(undefined.Equals(undefined));
            Assert.True(new PropertyValue(PropertyType.String) == new PropertyValue(PropertyType.String));
            // Two empty String values compare equal, but an empty one does not equal "text".
            Assert.False(new PropertyValue(PropertyType.String) == "text");
            Assert.Equal(new PropertyValue(PropertyType.Rect) { RectValue = new ValueRect(1, 2, 3, 4) },
                         new PropertyValue(PropertyType.Rect) { RectValue = new ValueRect(1, 2, 3, 4) });

            Assert.Equal(5, (int)int32);
            Assert.Equal(ulong.MaxValue, (ulong)(PropertyValue)ulong.MaxValue);
            // Casts need the exact stored type, so an Int32 value is not widened to long and is
            // refused with kErrorPropertyTypeInvalid.
            var refused = Assert.Throws<SdkException>(() => (long)int32);
            Assert.Equal(ErrorCode.kErrorPropertyTypeInvalid, refused.ErrorCode);
            Assert.Throws<SdkException>(() => (string)int32);

            Assert.Equal("False", ((PropertyValue)false).ToString());
            Assert.Equal("True", ((PropertyValue)true).ToString());
            Assert.Equal("18446744073709551615", ((PropertyValue)ulong.MaxValue).ToString());
            // Without a camera's mapper, an enum value prints its index with an empty label.
            Assert.Equal("[2] = ", ((PropertyValue)Preset.Third).ToString());
            Assert.Equal("?", undefined.ToString());
            // A Rect value with no rectangle set prints as an empty string.
            Assert.Equal("", new PropertyValue(PropertyType.Rect).ToString());
        }
    }
}
