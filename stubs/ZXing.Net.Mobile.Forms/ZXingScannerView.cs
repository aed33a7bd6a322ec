// Stand-in for the ZXing.Net.Mobile.Forms package: a camera scanner view whose results the host delivers.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();

        public bool? TryHarder { get; set; }

        public bool UseNativeScanning { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public event Action<Result> OnScanResult;

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; set; } = new ZXing.Mobile.MobileBarcodeScanningOptions();

        public bool IsScanning { get; set; }

        public bool IsAnalyzing { get; set; } = true;

        public bool IsTorchOn { get; set; }

        /// <summary>The host's side: a code seen by the camera, passed on while scanning and analyzing.</summary>
        public void RaiseScanResult(Result result)
        {
            if (IsScanning && IsAnalyzing)
            {
                OnScanResult?.Invoke(result);
            }
        }
    }
}
