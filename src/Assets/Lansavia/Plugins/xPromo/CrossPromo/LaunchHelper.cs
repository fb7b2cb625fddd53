/*
 * Launches another game on Android. It asks the current Unity activity's package manager for the
 * launch intent of the given package and starts it, or falls back to opening the APK URL.
 */
using UnityEngine;

namespace Lansavia.Unity.CrossPromo
{
    public static class LaunchHelper
    {
        public static void LaunchGame(string androidBundle, string androidApkUrl, string browserUrl, string target = "_blank")
        {
            // Verificar se a aplicação está instalada com base no nome do pacote passado como parâmetro
            AndroidJavaClass cls_UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            AndroidJavaObject obj_Activity = cls_UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

            AndroidJavaObject packageManager = obj_Activity.Call<AndroidJavaObject>("getPackageManager");
            AndroidJavaObject launchIntent = null;

            // Any exception from the intent lookup or from startActivity is caught, and the APK
            // URL is opened instead.
            try
            {
                launchIntent = packageManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", androidBundle);
                obj_Activity.Call("startActivity", launchIntent);
            }
            catch(System.Exception)
            {
                Application.OpenURL(androidApkUrl);
            }
        }
    }
}
