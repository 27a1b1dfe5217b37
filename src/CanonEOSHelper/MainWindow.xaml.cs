/*
 * Runs as a hidden WPF helper that relays AppService requests from a packaged app to a Canon
 * camera through the EDSDK wrapper. The constructor opens the connection on a background thread,
 * and each request passes from Connection_RequestReceived into HandleRequest, which dispatches on
 * its "command" entry and fills a response ValueSet. InitCaptureDevice must come first, because
 * every other command needs an open camera session. The four setter commands check values against
 * dictionaries that only GetAllPropertyDescriptions fills. Capture and Preview poll shared flags
 * and buffers that the SDK event handlers set on other threads.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace CanonEOSHelper
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Opened by InitializeAppServiceConnection; closing it from the other side shuts the
        /// helper down.
        /// </summary>
        private AppServiceConnection connection = null;
        /// <summary>
        /// Null until InitCaptureDevice runs and again after StopCamera; HandleRequest treats null
        /// or a closed session as "No camera session."
        /// </summary>
        private EDSDK.NET.SDKHandler sdk = null;

        /// <summary>
        /// Raw SDK code to display label for each setting. These stay null until
        /// GetAllPropertyDescriptions has run, so a setter command sent before it throws, and
        /// Connection_RequestReceived reports that as an Error.
        /// </summary>
        Dictionary<int, string> mExposureValues;
        Dictionary<int, string> mApertureValues;
        Dictionary<int, string> mWBValues;
        Dictionary<int, string> mISOValues;

        /// <summary>
        /// When false, the window stays hidden, Log does nothing, and a failed connection open
        /// shuts the process down.
        /// </summary>
        bool isDebugMode = false;
        /// <summary>
        /// Capture waits until isImageReady is true; isImageSuccessfullCaptured tells a completed
        /// job apart from a timeout.
        /// </summary>
        bool isImageReady = false;
        bool isImageSuccessfullCaptured = false;
        string mCacheImagePath;
        /// <summary>
        /// Holds the last live view frame and is not cleared between Preview requests.
        /// </summary>
        byte[] mBufferPreviewImage;
        /// <summary>
        /// Set by a Preview request and cleared by Sdk_LiveViewUpdated once it has copied a frame,
        /// or by the Preview timeout.
        /// </summary>
        bool isPreviewRequested = false;


        /// <summary>
        /// Print output to the log view.
        /// </summary>
        private void Log(string msg)
        {
            // Callers run on background threads, so the text box is only touched through
            // Dispatcher.Invoke.
            if (!isDebugMode) return;
            string fm = DateTime.Now.ToString("H:mm:ss.fffff") + "\t" + msg + '\n';
            this.Dispatcher.Invoke(() => {
                TextLog.Text += fm;
                ScrollView.ScrollToBottom();
            });
        }

        /// <summary>
        /// Initialize the application service connection.
        /// </summary>
        public MainWindow()
        {
            // The window is only shown in debug mode, where its buttons drive TestCommand.
            InitializeComponent();
            if (isDebugMode)
            {
                RootWindow.Visibility = Visibility.Visible;
            }
            else
            {
                RootWindow.Visibility = Visibility.Collapsed;
                RootWindow.Hide();
            }

            Thread t = new Thread(() =>
            {
                // As a background thread, it does not keep the process alive after Shutdown.
                Thread.CurrentThread.IsBackground = true;
                Thread.CurrentThread.Name = "CanonEOSAppServiceConnection";
                InitializeAppServiceConnection();
            });
            t.Start();
        }

        /// <summary>
        /// SDK property IDs used with SetSetting and GetSetting; the setting values themselves are
        /// raw SDK codes.
        /// </summary>
        uint PropID_ISO = (uint)EDSDKLib.EDSDK.PropID.ISOSpeed;
        uint PropID_Aperture = (uint)EDSDKLib.EDSDK.PropID.Av;
        uint PropID_Exposure = (uint)EDSDKLib.EDSDK.PropID.Tv;
        uint PropID_WB = (uint)EDSDKLib.EDSDK.PropID.WhiteBalance;

        /// <summary>
        /// Filled by Sdk_DataDownloadedEvent during a Capture, cleared when each capture starts,
        /// and returned as JSON.
        /// </summary>
        List<string> mDownloadedFileList = new List<string>();


        /// <summary>
        /// Initialize the connection and try to open it.
        /// </summary>
        async void InitializeAppServiceConnection()
        {
            Log("InitializeAppServiceConnection");
            // A failed open shuts the hidden helper down; in debug mode its window stays open.
            try
            {
                connection = new AppServiceConnection
                {
                    AppServiceName = SharedEOSDefinitions.SharedEOSConstants.PortName,
                    PackageFamilyName = Package.Current.Id.FamilyName
                };
                // Both handlers are attached before OpenAsync, so no request or close event is
                // missed.
                connection.RequestReceived += Connection_RequestReceived;
                connection.ServiceClosed += Connection_ServiceClosed;

                AppServiceConnectionStatus status = await connection.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    // A non-success status is turned into an exception so that it takes the same
                    // shutdown path as a failed open.
                    throw new Exception(status.ToString());
                }
                Log("InitializeAppServiceConnection success.");
            }
            catch (Exception)
            {
                if (!isDebugMode)
                {
                    _ = this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Application.Current.Shutdown();
                    }));
                }
            }
        }


        /// <summary>
        /// Handling message, shut down if connection is closed.
        /// </summary>
        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            Log("AppServiceConnection closed.");
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Handle incoming requests from the main application.
        /// </summary>
        private async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // The response is always sent, even when HandleRequest throws; the exception message
            // becomes the "Error" entry.
            ValueSet respond = new ValueSet();
            try
            {
                HandleRequest(args.Request.Message, respond);
            }
            catch (Exception e)
            {
                respond.Add("Error", e.Message);
            }
            if (respond.ContainsKey("Error"))
            {
                Log("Error: " + respond["Error"]?.ToString());
            }

            await args.Request.SendResponseAsync(respond);
        }

        /// <summary>
        /// Decide what to do, according to the request.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response">ValueSet for the response.</param>
        private void HandleRequest(ValueSet request, ValueSet response)
        {
            // A missing or non-string command gives null here, and the Equals call then throws;
            // the caller reports that as an Error.
            string command = request["command"] as string;
            if (!command.Equals("Preview"))
            {
                Log("HandleRequest: " + command);
            }

            // INIT does not need an session.
            if (command.Equals("InitCaptureDevice"))
            {
                try
                {
                    // The SDK handler is created and its session opened on the window's dispatcher
                    // thread. Exceptions thrown there come back through Invoke and are caught
                    // below.
                    this.Dispatcher.Invoke(() => {
                        InitCamera();
                    });
                }
                catch (Exception e)
                {
                    response.Add("Error", e.Message);
                }

                // Returns before the settings readout at the end, which would need an open
                // session.
                return;
            }

            // If InitCamera threw "No camera found.", sdk is non-null but has no open session, so
            // this check still rejects the request.
            if (sdk == null || !sdk.CameraSessionOpen)
            {
                response.Add("Error", "No camera session.");
                return;
            }

            switch (command)
            {
                case "GetAllPropertyDescriptions":

                    // The keys holding the value lists differ from the keys holding the current
                    // values added at the end, for example "IsoValues" versus "ISO".
                    response.Add("IsoValues", JsonConvert.SerializeObject(GetISOValues()));
                    response.Add("ApertureValues", JsonConvert.SerializeObject(GetApertureValues()));
                    response.Add("ExposureValues", JsonConvert.SerializeObject(GetExposureValues()));
                    response.Add("WhiteBalanceValues", JsonConvert.SerializeObject(GetWhiteBalanceValues()));
                    break;
                case "WhiteBalance":

                    if (request.ContainsKey("value"))
                    {
                        // The value must be a boxed int; any other type makes this unbox throw.
                        int v = (int)request["value"];

                        // Only codes the camera reported in the last GetAllPropertyDescriptions
                        // are accepted. For example, 7 is rejected unless the camera listed it.
                        if (mWBValues.ContainsKey(v))
                        {
                            sdk.SetSetting(PropID_WB, (uint)v);
                        }
                        else
                        {
                            response.Add("Error", "Value not in range.");
                        }
                    }
                    else
                    {
                        response.Add("Error", "No Value.");
                    }
                    break;
                case "ISO":

                    if (request.ContainsKey("value"))
                    {
                        int v = (int)request["value"];

                        if (mISOValues.ContainsKey(v))
                        {
                            sdk.SetSetting(PropID_ISO, (uint)v);
                        }
                        else
                        {
                            response.Add("Error", "Value not in range." );
                        }
                    }
                    else
                    {
                        response.Add("Error", "No Value.");
                    }
                    break;
                case "Exposure":

                    if (request.ContainsKey("value"))
                    {
                        int v = (int)request["value"];

                        if (mExposureValues.ContainsKey(v))
                        {
                            sdk.SetSetting(PropID_Exposure, (uint)v);
                        }
                        else
                        {
                            response.Add("Error", "Value not in range.");
                        }
                    }
                    else
                    {
                        response.Add("Error", "No Value.");
                    }

                    break;
                case "Aperture":

                    if (request.ContainsKey("value"))
                    {
                        int v = (int)request["value"];

                        if (mApertureValues.ContainsKey(v))
                        {
                            sdk.SetSetting(PropID_Aperture, (uint)v);
                        }
                        else
                        {
                            response.Add("Error", "Value not in range.");
                        }
                    }
                    else
                    {
                        response.Add("Error", "No Value.");
                    }

                    break;
                case "StartEVF":
                    // Guarded by IsLiveViewOn, so a repeated StartEVF or StopEVF does nothing
                    // instead of toggling.
                    try { if (!sdk.IsLiveViewOn) sdk.StartLiveView(); }
                    catch (Exception e)
                    {
                        response.Add("Error", e.Message);
                    }
                    break;
                case "StopEVF":
                    try { if (sdk.IsLiveViewOn)sdk.StopLiveView(true);}
                    catch (Exception e)
                    {
                        response.Add("Error", e.Message);
                    }
                    break;
                case "StopCamera":
                    try
                    {
                        // StopCamera sets sdk to null, so the catch returns without the settings
                        // readout that would dereference it.
                        StopCamera();

                        // Exit ends the process at once, so no response is sent for a successful
                        // stop. Shutdown must run on the UI thread.
                        this.Dispatcher.Invoke(() => Application.Current.Shutdown());
                        Environment.Exit(0);
                    }
                    catch (Exception e)
                    {
                        response.Add("Error", e.Message);
                    }
                    return;
                case "Preview":
                    isPreviewRequested = true;

                    // The loop sleeps 100 ms and checks the counter after each sleep. The first
                    // break comes at i = 11, after 12 sleeps, about 1.2 s, unless
                    // Sdk_LiveViewUpdated clears the flag sooner.
                    for (int i = 0; isPreviewRequested; i++)
                    {
                        Thread.Sleep(100);
                        if (i > 10)
                        {
                            // On timeout the flag is cleared, so later frames are not copied.
                            isPreviewRequested = false;
                            break;
                        }
                    }

                    // After a timeout, this returns the frame from an earlier Preview if one
                    // exists. Without live view running, no frame ever arrives.
                    if (mBufferPreviewImage != null && mBufferPreviewImage.Length > 0)
                    {
                        response.Add("Image", mBufferPreviewImage);
                    }




                    break;
                case "Capture":

                    try
                    {
                        isImageReady = false;
                        isImageSuccessfullCaptured = false;

                        mDownloadedFileList.Clear();

                        // "arg" is the folder the downloaded files are saved to; when it is
                        // absent, an empty path is passed to the SDK.
                        if (request.ContainsKey("arg"))
                        {
                            mCacheImagePath = (string)request["arg"];
                        }
                        else
                        {
                            mCacheImagePath = "";
                        }
                        sdk.ImageSaveDirectory = mCacheImagePath;

                        this.Dispatcher.Invoke(new Action(() => {
                            // TakePhoto runs on the dispatcher thread, while this request thread
                            // stays here to poll for the result.
                            sdk.TakePhoto();
                        }));

                        int iter = 0;
                        // Sdk_JobStatusChanged ends the wait on success. After 301 polls of 100
                        // ms, about 30 s, the loop ends without a success flag. An SDK error ends
                        // it with an exception.
                        while (!isImageReady)
                        {
                            Thread.Sleep(100);
                            iter++;

                            if (iter > 300)
                            {
                                isImageReady = true;
                            }

                            if (sdk.Error != EDSDKLib.EDSDK.EDS_ERR_OK)
                            {
                                Log("SDK Error: 0x" + sdk.Error.ToString("X"));
                                isImageReady = true;
                                throw new Exception("SDK Error: 0x" + sdk.Error.ToString("X"));
                            }
                        }

                        // On timeout, isImageSuccessfullCaptured is still false. The break leaves
                        // the switch without an "Image" entry, but the settings are still
                        // appended.
                        if (!isImageSuccessfullCaptured)
                        {
                            Log("No image availabe.");
                            break;
                        }


                        Log("Image Finished.");

                        response.Add("Image", JsonConvert.SerializeObject(mDownloadedFileList));
                    }
                    catch (Exception e)
                    {
                        response.Add("Error", e.Message);
                    }
                    break;
                default:
                    break;
            }

            // Every command that gets this far, including unknown ones, returns the camera's
            // current four settings as uint codes.
            uint iso = sdk.GetSetting(PropID_ISO);
            uint aperture = sdk.GetSetting(PropID_Aperture);
            uint exposure = sdk.GetSetting(PropID_Exposure);
            uint whiteBalance = sdk.GetSetting(PropID_WB);

            response.Add("Exposure", exposure);
            response.Add("ISO", iso);
            response.Add("WhiteBalance", whiteBalance);
            response.Add("Aperture", aperture);
        }

        /// <summary>
        /// Get the available ISO values of the camera.
        /// </summary>
        Dictionary<int,string> GetISOValues()
        {
            Dictionary<int, string> l_Values = new Dictionary<int, string>();

            // The keys are the raw SDK codes cast to int; they are cast back to uint for the label
            // lookup.
            foreach (int v in sdk.GetSettingsList(PropID_ISO))
            {
                string s = EDSDK.NET.CameraValues.ISO((uint)v);
                // Only the number is kept as the label, so a label such as "ISO 100" becomes
                // "100". Dictionary.Add throws if the camera reports the same code twice.
                s = s.Replace("ISO", "");
                s = s.Replace("iso", "");
                s = s.Replace("Iso", "");
                s = s.Replace(" ", "");
                l_Values.Add(v, s);
            }
            // The result is cached for the ISO command's range check as well as returned.
            mISOValues = l_Values;
            return l_Values;
        }

        /// <summary>
        /// Get the available aperture values of the camera.
        /// </summary>
        Dictionary<int, string> GetApertureValues()
        {
            Dictionary<int, string> l_Values = new Dictionary<int, string>();

            foreach (int v in sdk.GetSettingsList(PropID_Aperture))
            {
                string s = EDSDK.NET.CameraValues.AV((uint)v);
                l_Values.Add(v, s);
            }
            mApertureValues = l_Values;
            return l_Values;
        }

        /// <summary>
        /// Get the available exposure values of the camera.
        /// </summary>
        Dictionary<int, string> GetExposureValues()
        {
            Dictionary<int, string> l_Values = new Dictionary<int, string>();

            foreach (int v in sdk.GetSettingsList(PropID_Exposure))
            {
                string s = EDSDK.NET.CameraValues.TV((uint)v);

                l_Values.Add(v, s);
            }
            mExposureValues = l_Values;
            return l_Values;
        }

        /// <summary>
        /// The table is rebuilt on every call. Codes missing from it, such as 7 or 13, map to
        /// "Unknown".
        /// </summary>
        string GetWBNameForValue(int value)
        {
            Dictionary<int, string> l_Values = new Dictionary<int, string>();
            l_Values.Add(0, "Auto");
            l_Values.Add(1, "Daylight");
            l_Values.Add(2, "Cloudy");
            l_Values.Add(3, "Tungsten");
            l_Values.Add(4, "Fluorescent");
            l_Values.Add(5, "Flash");
            l_Values.Add(6, "Manual 1");
            l_Values.Add(8, "Shade");
            l_Values.Add(9, "Color temperature");
            l_Values.Add(10, "PC-1");
            l_Values.Add(11, "PC-2");
            l_Values.Add(12, "PC-3");
            l_Values.Add(15, "Manual 2");
            l_Values.Add(16, "Manual 3");
            l_Values.Add(18, "Manual 4");
            l_Values.Add(19, "Manual");
            l_Values.Add(20, "PC-4");
            l_Values.Add(21, "PC-5");

            if (l_Values.ContainsKey(value))
            {
                return l_Values[value];
            }
            return "Unknown";
        }

        /// <summary>
        /// Get the available WhiteBalance values of the camera.
        /// </summary>
        Dictionary<int, string> GetWhiteBalanceValues()
        {
            Dictionary<int, string> l_Values = new Dictionary<int, string>();
            EDSDKLib.EDSDK.EdsPropertyDesc propertyDesc;
            // This reads the property description straight from EDSDK for the open camera rather
            // than through GetSettingsList.
            EDSDKLib.EDSDK.EdsGetPropertyDesc(sdk.MainCamera.Ref, PropID_WB, out propertyDesc);

            // PropDesc is a fixed-size array, and only its first NumElements entries are valid
            // codes.
            var validValues = propertyDesc.PropDesc.Take(propertyDesc.NumElements).ToList();

            foreach (int v in validValues)
            {
                string s = GetWBNameForValue(v);
                l_Values.Add(v, s);
            }
            // The result is cached for the WhiteBalance command's range check.
            mWBValues = l_Values;
            return l_Values;
        }

        /// <summary>
        /// Initializes the Canon EOS Camera.
        /// </summary>
        void InitCamera()
        {
            // A session opened by an earlier init is closed before it is replaced.
            if (sdk != null && sdk.CameraSessionOpen)
            {
                StopCamera();
            }
            // A new handler is created on every init, even if no camera is found.
            sdk = new EDSDK.NET.SDKHandler();
            List<EDSDK.NET.Camera> cameraList = sdk.GetCameraList();
            if (cameraList.Count > 0)
            {
                // Handlers are attached only when a camera exists; the session is then opened on
                // the first listed camera.
                sdk.ImageDownloaded += Sdk_ImageDownloaded;
                sdk.SDKCameraAddedEvent += Sdk_SDKCameraAddedEvent;
                sdk.SDKObjectEvent += Sdk_SDKObjectEvent;
                sdk.LiveViewUpdated += Sdk_LiveViewUpdated;
                sdk.JobStatusChanged += Sdk_JobStatusChanged;
                sdk.DataDownloadedEvent += Sdk_DataDownloadedEvent;

                sdk.OpenSession(cameraList.First());
                Log("Camera initialized.");
            }
            else
            {
                throw new Exception("No camera found.");
            }
        }

        /// <summary>
        /// File download finished.
        /// </summary>
        void Sdk_DataDownloadedEvent(String filepath)
        {
            Log("Sdk_DataDownloadedEvent: " + filepath);
            // Capture clears this list first, so after a capture it holds only the files from that
            // shot.
            mDownloadedFileList.Add(filepath);
        }

        /// <summary>
        /// One of the capture events (file saved, error occured)
        /// </summary>
        void Sdk_JobStatusChanged(uint status)
        {
            Log("Sdk_JobStatusChanged");
            // Only status 0 marks the capture as done and successful. Any other status leaves the
            // flags unchanged, so Capture keeps polling until the timeout or an SDK error.
            if (status == 0)
            {
                isImageReady = true;
                isImageSuccessfullCaptured = true;
            }
        }

        /// <summary>
        /// Disconnects from the Canon EOS Camera.
        /// </summary>
        void StopCamera()
        {
            sdk.CloseSession();
            // Clearing the handler makes HandleRequest reject later commands until
            // InitCaptureDevice runs again.
            sdk = null;
            Log("Camera session closed.");
        }

        /// <summary>
        /// Handles camera status / settings events from the original SDK.
        /// </summary>
        uint Sdk_SDKObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            Log("Object Event.");
            // When the camera announces a new item for transfer, the download starts here; for
            // every event, OK is returned to the SDK.
            if (inEvent == (uint)EDSDKLib.EDSDK.ObjectEvent.DirItemRequestTransfer)
            {
                sdk.DownloadImage(inRef);
            }
            return EDSDKLib.EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Handler for newly connected camera.
        /// NOT Implemented, dont know what the context contains.
        /// </summary>
        uint Sdk_SDKCameraAddedEvent(IntPtr inContext)
        {
            Log("Added Event.");
            return EDSDKLib.EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// This event is fired, when the image is saved. It Contains the image bitmap.
        /// </summary>
        /// <param name="bmp">The image bitmap.</param>
        void Sdk_ImageDownloaded(System.Drawing.Bitmap bmp)
        {
            Log("Image captured.");
        }

        /// <summary>
        /// Handler for the Live View. The img object is the image of the Camera and can be saved to disk or displayed.
        /// Hint: Be sure to start the Live View an your Camera.
        /// </summary>
        void Sdk_LiveViewUpdated(System.IO.Stream img)
        {
            // Frames are dropped unless a Preview request is waiting for one.
            if(isPreviewRequested == false)
            {
                return;
            }

            try
            {
                // The stream is read from the start. Read may return fewer bytes than requested,
                // so the loop continues until Length bytes are in the buffer.
                img.Position = 0;
                byte[] bArray = new byte[(int)img.Length];

                int bytesRead = 0;
                while (bytesRead < img.Length)
                {
                    bytesRead += img.Read(bArray, bytesRead, Convert.ToInt32(img.Length) - bytesRead);

                }

                // The whole array reference is replaced, so the Preview thread sees either the old
                // frame or the complete new one.
                this.mBufferPreviewImage = bArray;
            }
            catch (Exception)
            {
            }

            // Clearing the flag, even after a failed read, ends the Preview wait; the response
            // then carries the previous buffer, if any.
            isPreviewRequested = false;
        }

        private void Button_Click(object sender, RoutedEventArgs args)
        {
            // Debug button: runs the init directly on the window's thread; the Dispatcher.Invoke
            // inside HandleRequest then runs inline.
            TestCommand("InitCaptureDevice");
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Capture runs on its own thread so its up to 30 s polling loop does not block the
            // window's thread.
            Thread ts = new Thread(() =>
            {
                TestCommand("Capture");
            });
            ts.Start();
        }

        /// <summary>
        /// Sends a request through HandleRequest the same way Connection_RequestReceived does, but
        /// only logs the result. The fixed value 0 is used by the setter commands.
        /// </summary>
        void TestCommand(string command)
        {
            ValueSet request = new ValueSet();

            request.Add("command", command);
            request.Add("value", 0);

            ValueSet respond = new ValueSet();
            try
            {
                HandleRequest(request, respond);
            }
            catch (Exception e)
            {
                respond.Add("Error", e.Message);
            }
            if (respond.ContainsKey("Error"))
            {
                Log("Error: " + respond["Error"]?.ToString());
            }
        }
    }
}
