// The start: does the host's part (BepInEx's chainloader and the engine's frame loop) for the plug-in, and no more.
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Start(Path.Combine("BepInEx", "config"), typeof(quadeto.Plugin).Assembly);
EngineHost.Frames(60);
UnityEngine.Object.Destroy(Chainloader.ManagerObject);
return 0;
