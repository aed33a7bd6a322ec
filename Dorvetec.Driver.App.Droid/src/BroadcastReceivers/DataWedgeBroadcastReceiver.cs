/*
 * Receives Android broadcasts with the filtered scan action and republishes the extra's barcode
 * string through Xamarin.Forms MessagingCenter as a "SCAN" message.
 */
using Android.App;
using Android.Content;
using Dorvetec.Driver.App.Services;
using Xamarin.Forms;
using Dorvetec.Driver.App.Services.Scanning;

namespace Dorvetec.Driver.App.Droid.BroadcastReceivers
{
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new[] { "android.intent.action.TALVEBEX_SCAN" })]
    public class DataWedgeBroadcastReceiver : BroadcastReceiver, IScanningReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // Only subscribers registered for sender type IScanningReceiver, argument type
                // IOnScannedArgs and message "SCAN" receive this. A missing extra gives a null
                // Barcode. Any exception here is caught and dropped.
                MessagingCenter.Send<IScanningReceiver, IOnScannedArgs>(this, "SCAN",
                    new OnScannedArgs {Barcode = intent.GetStringExtra("com.symbol.datawedge.data_string")});
            }
            catch
            {
            }
        }
    }

    public class OnScannedArgs : IOnScannedArgs
    {
        public string Barcode { get; set; }
    }
}
