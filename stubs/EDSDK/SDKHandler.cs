// Stand-in for Canon's EDSDK .NET wrapper: a simulated camera that is always connected, so that the
// helper builds and runs without the device. Its pictures are blank placeholders of one plain colour.
// On a machine with a camera the real wrapper takes its place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace EDSDK.NET
{
    public class SDKHandler
    {
        public Camera MainCamera { get; private set; }
        public bool CameraSessionOpen { get; private set; }
        public bool IsLiveViewOn { get; private set; }

        /// <summary>
        /// The folder that DownloadImage writes the shots into.
        /// </summary>
        public string ImageSaveDirectory { get; set; }

        /// <summary>
        /// The error code of the last call that reports one; 0 while all is well.
        /// </summary>
        public uint Error { get; private set; }

        public event Action<Bitmap> ImageDownloaded;
        // The simulated camera is connected from the start, so no camera is ever added later.
#pragma warning disable CS0067
        public event Func<IntPtr, uint> SDKCameraAddedEvent;
#pragma warning restore CS0067
        public event Func<uint, IntPtr, IntPtr, uint> SDKObjectEvent;
        public event Action<Stream> LiveViewUpdated;
        public event Action<uint> JobStatusChanged;
        public event Action<string> DataDownloadedEvent;

        readonly Dictionary<uint, uint> mSettings = new Dictionary<uint, uint>();
        Timer mLiveViewTimer;

        // The camera's file counter, so that shots of later sessions get new names.
        static int sShotCount;

        public List<Camera> GetCameraList()
        {
            return new List<Camera> { new Camera(new IntPtr(1)) };
        }

        /// <summary>
        /// Opens the session; each property starts at the first code that the camera offers.
        /// </summary>
        public void OpenSession(Camera camera)
        {
            MainCamera = camera;
            foreach (uint propertyId in Enum.GetValues(typeof(EDSDKLib.EDSDK.PropID)))
            {
                mSettings[propertyId] = (uint)GetSettingsList(propertyId).First();
            }
            CameraSessionOpen = true;
        }

        public void CloseSession()
        {
            StopLiveView(true);
            CameraSessionOpen = false;
        }

        public List<int> GetSettingsList(uint propertyId)
        {
            EDSDKLib.EDSDK.EdsPropertyDesc desc;
            Error = EDSDKLib.EDSDK.EdsGetPropertyDesc(MainCamera.Ref, propertyId, out desc);
            return desc.PropDesc.Take(desc.NumElements).ToList();
        }

        public uint GetSetting(uint propertyId)
        {
            return mSettings[propertyId];
        }

        public void SetSetting(uint propertyId, uint value)
        {
            mSettings[propertyId] = value;
        }

        /// <summary>
        /// Shoots and asks for the shot's transfer through SDKObjectEvent.
        /// </summary>
        public void TakePhoto()
        {
            int shot = Interlocked.Increment(ref sShotCount);
            SDKObjectEvent?.Invoke((uint)EDSDKLib.EDSDK.ObjectEvent.DirItemRequestTransfer, new IntPtr(shot), IntPtr.Zero);
        }

        /// <summary>
        /// Writes the shot as a JPEG file into ImageSaveDirectory, then reports it and that nothing is
        /// left to transfer.
        /// </summary>
        public void DownloadImage(IntPtr directoryItem)
        {
            Bitmap bmp = Picture(1920, 1280);
            string path;
            try
            {
                path = Path.Combine(ImageSaveDirectory, "IMG_" + directoryItem.ToInt64().ToString("0000") + ".JPG");
                bmp.Save(path, ImageFormat.Jpeg);
            }
            catch (Exception)
            {
                Error = EDSDKLib.EDSDK.EDS_ERR_FILE_WRITE_ERROR;
                return;
            }
            Error = EDSDKLib.EDSDK.EDS_ERR_OK;
            ImageDownloaded?.Invoke(bmp);
            DataDownloadedEvent?.Invoke(path);
            JobStatusChanged?.Invoke(0);
        }

        /// <summary>
        /// Raises LiveViewUpdated with a JPEG frame about every 100 ms, from a timer thread.
        /// </summary>
        public void StartLiveView()
        {
            IsLiveViewOn = true;
            mLiveViewTimer = new Timer(_ => LiveViewUpdated?.Invoke(Frame()), null, 0, 100);
        }

        /// <summary>
        /// Stops the frames. The simulated camera has no screen of its own, so lvOff changes nothing.
        /// </summary>
        public void StopLiveView(bool lvOff)
        {
            mLiveViewTimer?.Dispose();
            mLiveViewTimer = null;
            IsLiveViewOn = false;
        }

        static MemoryStream Frame()
        {
            MemoryStream stream = new MemoryStream();
            using (Bitmap bmp = Picture(640, 426))
            {
                bmp.Save(stream, ImageFormat.Jpeg);
            }
            stream.Position = 0;
            return stream;
        }

        static Bitmap Picture(int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Gray);
            }
            return bmp;
        }
    }
}
