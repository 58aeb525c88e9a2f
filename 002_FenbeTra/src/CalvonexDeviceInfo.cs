/*
 * Holds the details reported for one device, with RFIDHex as a JSON-ignored view of RFID turned
 * into hex text.
 */
using System;
using Newtonsoft.Json;

namespace FenbeTra
{
    public class CalvonexDeviceInfo
    {
        public string SerialNo { get; set; }
        public string UserSerialNo { get; set; }
        public int TotalSW { get; set; }
        public int SensorType { get; set; }
        public string ModelName { get; set; }
        public int ModelNo { get; set; }
        /// <summary>
        /// RF Id
        /// </summary>
        public string RFID { get; set; }

        [JsonIgnore]
        public string RFIDHex {
            get
            {
                if (string.IsNullOrEmpty(RFID))
                    return null;

                // RFID is dotted decimal. Each part becomes at least two uppercase hex digits, so
                // "10.255.3" yields "0AFF03", and a part above 255 adds more digits. A non-numeric
                // part throws FormatException.
                var RFIDArray = RFID.Split('.');

                string rfByteArray = string.Empty;

                foreach (var byteItem in RFIDArray)
                {
                    rfByteArray += $"{int.Parse(byteItem).ToString("X2")}";
                }

                return rfByteArray;
            }
        }


        /// <summary>
        /// RF Channel
        /// </summary>
        public int RFChannel { get; set; }
        /// <summary>
        /// Hardware Version
        /// </summary>
        public float Version { get; set; }
    }
}
