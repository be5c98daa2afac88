// Stand-in for REPOLib's bundle loader: reads an asset bundle file and hands it to the caller.
using System;
using UnityEngine;

namespace REPOLib
{
    public static partial class BundleLoader
    {
        // The bundle is read at once and the callback runs before this returns; loadContents is not supported.
        public static void LoadBundle(string path, Action<AssetBundle> onLoaded, bool loadContents = false)
        {
            AssetBundle bundle;
            try
            {
                bundle = AssetBundle.LoadFromFile(path);
            }
            catch (Exception exception)
            {
                Log.LogError($"Failed to read asset bundle \"{path}\": {exception.Message}");
                return;
            }
            if (bundle == null)
            {
                Log.LogError($"Failed to load asset bundle \"{path}\".");
                return;
            }
            try
            {
                onLoaded(bundle);
            }
            catch (Exception exception)
            {
                Log.LogError($"Asset bundle \"{path}\" loaded, but its callback failed: {exception}");
            }
        }
    }

    internal static class Log
    {
        private static readonly BepInEx.Logging.ManualLogSource source = BepInEx.Logging.Logger.CreateLogSource("REPOLib");

        internal static void LogInfo(string message) => source.LogInfo(message);
        internal static void LogWarning(string message) => source.LogWarning(message);
        internal static void LogError(string message) => source.LogError(message);
    }
}
