// Stand-in for the Unity engine's Java bridge and the Android device behind it: an activity whose
// package manager gives a launch intent only for a bundle installed on this stand-in device.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        /// <summary>
        /// For the host only: the bundles installed on the stand-in device.
        /// </summary>
        public static HashSet<string> installedPackages = new HashSet<string>();

        private readonly string className;
        private readonly object[] args;

        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className;
            this.args = args;
        }

        public T Call<T>(string methodName, params object[] args)
        {
            switch (methodName)
            {
                case "getPackageManager":
                    return (T)(object)new AndroidJavaObject("android.content.pm.PackageManager");
                case "getLaunchIntentForPackage":
                    return installedPackages.Contains((string)args[0]) ? (T)(object)new AndroidJavaObject("android.content.Intent", args[0]) : default;
            }
            throw new Exception("java.lang.NoSuchMethodError: " + className + "." + methodName);
        }

        public void Call(string methodName, params object[] args)
        {
            if (methodName != "startActivity")
            {
                throw new Exception("java.lang.NoSuchMethodError: " + className + "." + methodName);
            }
            var intent = (AndroidJavaObject)args[0];
            if (intent == null)
            {
                throw new Exception("java.lang.NullPointerException: intent is null");
            }
            Console.WriteLine("startActivity " + intent.args[0]);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)(object)new AndroidJavaObject("android.app.Activity");
        }
    }
}
