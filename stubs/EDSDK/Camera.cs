// Stand-in for Canon's EDSDK .NET wrapper: the simulated camera, so that the helper builds and runs
// without the device. On a machine with a camera the real wrapper takes its place.
using System;

namespace EDSDK.NET
{
    public class Camera
    {
        /// <summary>
        /// The camera's handle, as the EDSDK calls take it.
        /// </summary>
        public IntPtr Ref { get; private set; }

        public Camera(IntPtr reference)
        {
            Ref = reference;
        }
    }
}
