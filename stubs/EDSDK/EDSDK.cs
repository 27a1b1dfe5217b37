// Stand-in for Canon's EDSDK (EDSDKLib.EDSDK): the native layer of a simulated camera, so that the
// helper builds and runs without the device. On a machine with a camera the real library takes its place.
using System;
using System.Collections.Generic;

namespace EDSDKLib
{
    public class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_FILE_WRITE_ERROR = 0x00000028;
        public const uint EDS_ERR_PROPERTIES_UNAVAILABLE = 0x00000050;

        public enum PropID : uint
        {
            WhiteBalance = 0x00000106,
            ISOSpeed = 0x00000402,
            Av = 0x00000405,
            Tv = 0x00000406,
        }

        public enum ObjectEvent : uint
        {
            DirItemRequestTransfer = 0x00000208,
        }

        public struct EdsPropertyDesc
        {
            public int NumElements;
            // Fixed size; only the first NumElements entries are valid.
            public int[] PropDesc;
        }

        /// <summary>
        /// The codes the simulated camera offers for each property it has.
        /// </summary>
        static readonly Dictionary<uint, int[]> OfferedCodes = new Dictionary<uint, int[]>
        {
            { (uint)PropID.ISOSpeed, new[] { 0x48, 0x50, 0x58, 0x60, 0x68 } },
            { (uint)PropID.Av, new[] { 0x28, 0x30, 0x38, 0x40, 0x48 } },
            { (uint)PropID.Tv, new[] { 0x60, 0x68, 0x70, 0x78, 0x80 } },
            { (uint)PropID.WhiteBalance, new[] { 0, 1, 2, 3, 4, 5, 8 } },
        };

        /// <summary>
        /// Describes the codes the camera offers for a property; returns an error code, 0 on success.
        /// </summary>
        public static uint EdsGetPropertyDesc(IntPtr inCameraRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            outPropertyDesc = new EdsPropertyDesc { PropDesc = new int[128] };
            int[] codes;
            if (!OfferedCodes.TryGetValue(inPropertyID, out codes))
            {
                return EDS_ERR_PROPERTIES_UNAVAILABLE;
            }
            codes.CopyTo(outPropertyDesc.PropDesc, 0);
            outPropertyDesc.NumElements = codes.Length;
            return EDS_ERR_OK;
        }
    }
}
