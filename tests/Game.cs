using System.IO;
using System.Linq;
using BepInEx;
using StandIn;
using TheFifthBeacon;
using UnityEngine;
using Xunit;

// The plug-in and Harmony's patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheFifthBeacon.Tests
{
    /// <summary>The one shared start: a fresh config folder, the stand-in world, the plug-in loaded as
    /// BepInEx loads it, and its first frame.</summary>
    internal static class Game
    {
        internal const string Snapshot = Plugin.Id + ".snapshot.v1", Hello = Plugin.Id + ".hello.v1", RemoveRequest = Plugin.Id + ".remove.v1";

        internal static Plugin Start(string config = null, long world = 1001, long player = 7, System.Action before = null, string folder = null)
        {
            Host.Quit();
            Paths.ConfigPath = folder ?? Directory.CreateTempSubdirectory("fifth-beacon").FullName;
            if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), config);
            Host.StartWorld(world, player);
            before?.Invoke();
            Plugin plugin = Host.LoadPlugin<Plugin>();
            Host.Frame();
            return plugin;
        }

        /// <summary>The keys go down together for one frame.</summary>
        internal static void Press(params KeyCode[] keys)
        {
            Host.Press(keys);
            Host.Frame();
        }

        internal static bool Shown(string text) => Host.Lines.Any(l => l.Contains(text));

        /// <summary>Alt+F8 with the camera pitched down toward a point on the ground.</summary>
        internal static void AimPlace(float pitch = 60, float yaw = 0)
        {
            GameCamera.instance.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
            Press(KeyCode.LeftAlt, KeyCode.F8);
            Host.Run(.6f);
        }

        /// <summary>The large map open, the pointer over it at world point (x, z).</summary>
        internal static void PointAtMap(float x, float z)
        {
            Minimap map = Minimap.instance;
            map.m_mode = Minimap.MapMode.Large;
            Host.Pointer = new Vector2((x / map.m_worldSize + .5f) * Screen.width, (z / map.m_worldSize + .5f) * Screen.height);
        }

        internal static void MapPlace(float x, float z)
        {
            PointAtMap(x, z);
            Press(KeyCode.LeftAlt, KeyCode.Mouse2);
            Host.Run(.6f);
        }

        internal static GameObject Ui => GameObject.Find("FifthBeacon UI");

        /// <summary>Clicks the shown button that reads the given text.</summary>
        internal static void Click(string caption)
        {
            Ui.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == caption).onClick.Invoke();
            Host.Frame();
        }

        /// <summary>The shown text under the window's canvas that contains the given text.</summary>
        internal static TMPro.TMP_Text UiText(string text) => Ui.GetComponentsInChildren<TMPro.TMP_Text>().FirstOrDefault(t => t.text.Contains(text));

        internal static string SavePath => Path.Combine(Paths.ConfigPath, "TheFifthBeacon", "1001_7.dat");

        internal static void WriteSave(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllText(SavePath, text);
        }

        internal static int Sent(string method) => ZRoutedRpc.instance.m_sent.Count(s => s.Method == method);

        internal static Snapshot LastSent() => BeaconCodec.Decode((string)ZRoutedRpc.instance.m_sent.Last(s => s.Method == Snapshot).Parameters[0]);
    }
}
