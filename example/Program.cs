// The host's part: boots the plug-in as BepInEx would and runs the engine's frame loop.
using RallaNix;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<RallaNixPlugin>();
EngineLoop.RunFrame();
