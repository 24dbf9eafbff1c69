/*
 * Holds an application name and an ordered list of code/value pairs, and round-trips them through
 * JSON. GetObjectData writes codes and values as two parallel arrays, and SetObjectData reads them
 * back by index, which keeps the pairs in order. The reader returns values untyped, so each value
 * passes through RestoreValueType. That method uses the value's code to turn doubles,
 * one-character strings and number lists back into their typed forms.
 */
using System;
using System.Collections.Generic;

namespace CADability.DXF {
    /// <summary>
    /// AutoCAD extended entity data: an application name followed by a sequence of
    /// typed group codes.
    /// </summary>
    public class ExtendedEntityData : IJsonSerialize {
        /// <summary>
        /// The application registry name (group code 1001)
        /// </summary>
        public string ApplicationName { get; set; }
        /// <summary>
        /// The list of XDataCode/value pairs (without the application name itself).
        /// </summary>
        public List<KeyValuePair<XDataCode, object>> Data { get; private set; }
        /// <summary>
        /// SetObjectData appends to this list rather than replacing it, so reading into a fresh
        /// instance yields exactly the stored pairs.
        /// </summary>
        public ExtendedEntityData() {
            Data = new List<KeyValuePair<XDataCode, object>>();
        }

        #region IJsonSerialize Members
        public void GetObjectData(IJsonWriteData data) {
            // codes and values are written as two parallel arrays
            int[] codes = new int[Data.Count];
            object[] values = new object[Data.Count];
            for (int i = 0; i < Data.Count; i++) {
                codes[i] = (int)Data[i].Key;
                values[i] = Data[i].Value;
            }
            data.AddProperty("ApplicationName", ApplicationName);
            data.AddProperty("Keys", codes);
            data.AddProperty("Values", values);
        }
        public void SetObjectData(IJsonReadData data) {
            ApplicationName = data.GetStringProperty("ApplicationName");
            var codes = data.GetProperty<List<object>>("Keys");
            var values = data.GetProperty<List<object>>("Values");
            for (int i = 0; i < codes.Count; i++) {
                // Codes come back as boxed doubles, so each is unboxed as double before being
                // narrowed to int and the enum. Values is read with the same index, so it needs at
                // least as many entries as Keys.
                XDataCode code = (XDataCode)(int)(double)codes[i];
                Data.Add(new KeyValuePair<XDataCode, object>(code, RestoreValueType(code, values[i])));
            }
        }
        /// <summary>
        /// Primitives are deserialized untyped, so an integer comes back
        /// as Double and a char as a 1-char string. Convert back to the type
        /// matching the code; points, vectors and binary data are rebuilt from lists.
        /// </summary>
        private static object RestoreValueType(XDataCode code, object value) {
            switch (code) {
                case XDataCode.Int16:
                    // The cast truncates toward zero, so a stored 42 that is read back as 42.0
                    // becomes the short 42. A value that is not a double is returned unchanged.
                    return value is double d16 ? (short)d16 : value;
                case XDataCode.Int32:
                    return value is double d32 ? (int)d32 : value;
                case XDataCode.LayerName:
                case XDataCode.DatabaseHandle:
                    return value is double d64 ? (ulong)d64 : value;
                case XDataCode.ControlString:
                    // Only a string of exactly one character, such as "A", becomes the char 'A'.
                    return value is string s1 && s1.Length == 1 ? s1[0] : value;
                case XDataCode.RealX:
                case XDataCode.WorldSpacePositionX:
                    return TryCoordinates(value, out double[] p) ? new GeoPoint(p[0], p[1], p[2]) : value;
                case XDataCode.WorldSpaceDisplacementX:
                case XDataCode.WorldDirectionX:
                    return TryCoordinates(value, out double[] v) ? new GeoVector(v[0], v[1], v[2]) : value;
                case XDataCode.BinaryData:
                    if (value is List<object> chunks) {
                        byte[] b = new byte[chunks.Count];
                        // Each list element becomes one byte, and an element that is not a double
                        // becomes 0, so the array length always equals the list length.
                        for (int i = 0; i < b.Length; i++) b[i] = chunks[i] is double c ? (byte)c : (byte)0;
                        return b;
                    }
                    return value;
                default:
                    return value;
            }
        }
        private static bool TryCoordinates(object value, out double[] coordinates) {
            coordinates = null;
            // Succeeds only for a list of exactly three doubles, for example [1, 2, 3]. On failure
            // the output may be null or partly filled, so callers must check the result.
            if (!(value is List<object> l) || l.Count != 3) return false;
            coordinates = new double[3];
            for (int i = 0; i < 3; i++) {
                if (!(l[i] is double d)) return false;
                coordinates[i] = d;
            }
            return true;
        }
        #endregion
    }
}
