/*
 * Base type for a device that holds its serial numbers, name and numeric model code, and maps that
 * code to a readable model name. GetModelFromSerialNo derives a model code from a hex serial by
 * reading the first eight characters of its binary form through BinToDec, so a caller can fill
 * Model from SerialNo. ModelName is computed on every read and left out of JSON, so only Model is
 * stored.
 */
using System;
using Newtonsoft.Json;
using FenbeTra.Utilities;

namespace FenbeTra
{
    public abstract class CalvonexDevice
    {
        #region Mambers


        public string SerialNo { get; set; }
        public string UserSerialNo { get; set; }
        public string Name { get; set; }

        public int Model { get; set; }

        /// <summary>
        /// Has no setter; any code missing from the switch, including 0, returns "Unknown Model".
        /// </summary>
        [JsonIgnore]
        public string ModelName {
            get
            {
                switch (Model)
                {
                    case 1:
                        return "Smart Switch 1 On/Off";
                    case 4:
                        return "Smart Switch 2 On/Off";
                    case 7:
                        return "Smart Switch 4 On/Off";
                    case 10:
                        return "Smart Switch 1 Dimmer";
                    case 16:
                        return "Smart Switch 1 Dimmer + 2 On/Off";
                    case 22:
                        return "Smart Switch 2 On/Off with Autogate";
                    case 31:
                        return "Smart Switch 2 Autogate";

                    #region Calvonex Touch 1,2,3
                    case 37:
                        return "Calvonex Touch 1 On/Off";
                    case 38:
                        return "Calvonex Touch 2 On/Off";
                    case 39:
                        return "Calvonex Touch 3 On/Off";
                    #endregion

                    #region Sensors
                    case 129:
                        return "Wireless Alarm Sensor";
                    case 130:
                        return "Wireless Siren Sensor";
                    case 131:
                        return "Wireless Motion Sensor";
                    case 132:
                        return "Wireless Smoke Detector";
                    case 133:
                        return "Wireless Light Sensor";
                    #endregion

                    #region Security
                    case 136:
                        return "8 Zone Wireless Alarm Interface";
                    case 144:
                        return "16 Zone Wireless Alarm Interface";
                    #endregion

                    #region Gateway Components
                    case 160:
                        return "USB Antenna";
                    #endregion

                    #region Remote
                    case 208:
                        return "Pocket Remote (Blue)";
                    case 209:
                        return "Pocket Remote (Grey)";
                    #endregion

                    case 229:
                        return "IDev";

                    case 230:
                        return "Repeater";

                    case 231:
                        return "Gateway";

                    case 245:
                        return "HostID";

                    case 255:
                        return "All";

                    default:

                        return "Unknown Model";

                }
            }
        }
        #endregion

        public override string ToString()
        {
            // Falls back to "Calvonex Device" when Name is null or empty, e.g. "Calvonex Device
            // (E5000001)".
            return $"{(!string.IsNullOrEmpty(Name) ? Name : "Calvonex Device")} ({UserSerialNo})";
        }

        public static int GetModelFromSerialNo(string serialNo)
        {
            // The serial is read as hex and holds up to eight digits. Values above 7FFFFFFF come
            // back negative, and the uint cast below turns them back into the same 32 bits.
            // Non-hex text throws FormatException, and longer serials throw OverflowException.
            var hex = int.Parse(serialNo, System.Globalization.NumberStyles.HexNumber);
            var binaryReq = Conversion.UIntToBin((uint)hex, 32);
            // BinToDec weights the first character highest. If UIntToBin writes the most
            // significant bit first, this is the top byte: "01000A3F" gives 00000001, which is
            // model 1, "Smart Switch 1 On/Off".
            return BinToDec(binaryReq.Substring(0, 8));

        }

        /// <summary>
        /// Reads a binary string from its most significant character: count walks left to right
        /// while i gives each position its power of two, so "101" is 4 + 0 + 1 = 5. An empty string
        /// returns 0, and a non-digit character throws.
        /// </summary>
        public static int BinToDec(string binValue)
        {
            int intValue = 0;
            int count = 0;
            for (int i = binValue.Length - 1; i >= 0; i--)
            {
                intValue += Convert.ToInt32(binValue.Substring(count, 1)) * Convert.ToInt32(Math.Pow(2, i));
                count++;
            }
            return intValue;
        }
    }
}
