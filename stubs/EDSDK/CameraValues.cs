// Stand-in for Canon's EDSDK .NET wrapper: labels of the codes that the simulated camera offers, so
// that the helper builds and runs without the device. On a machine with a camera the real wrapper takes its place.
using System.Collections.Generic;

namespace EDSDK.NET
{
    public static class CameraValues
    {
        static readonly Dictionary<uint, string> ISOLabels = new Dictionary<uint, string>
        {
            { 0x48, "ISO 100" }, { 0x50, "ISO 200" }, { 0x58, "ISO 400" }, { 0x60, "ISO 800" }, { 0x68, "ISO 1600" },
        };

        static readonly Dictionary<uint, string> AVLabels = new Dictionary<uint, string>
        {
            { 0x28, "4" }, { 0x30, "5.6" }, { 0x38, "8" }, { 0x40, "11" }, { 0x48, "16" },
        };

        static readonly Dictionary<uint, string> TVLabels = new Dictionary<uint, string>
        {
            { 0x60, "1/30" }, { 0x68, "1/60" }, { 0x70, "1/125" }, { 0x78, "1/250" }, { 0x80, "1/500" },
        };

        public static string ISO(uint value)
        {
            return ISOLabels[value];
        }

        public static string AV(uint value)
        {
            return AVLabels[value];
        }

        public static string TV(uint value)
        {
            return TVLabels[value];
        }
    }
}
