// Stand-in for the Unity engine: lets the audio module reach the engine's life-cycle hooks.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UnityEngine.AudioModule")]
