// The start: the host's part and no more. The stand-in world starts, BepInEx loads the plug-in, a few
// seconds of frames run, and the plug-in is destroyed as the game quits, saving on its way out.
using StandIn;
using TheFifthBeacon;
using UnityEngine;

Host.StartWorld();
Plugin plugin = Host.LoadPlugin<Plugin>();
Host.Run(5);
Object.Destroy(plugin.gameObject);
return plugin.enabled ? 0 : 1;
