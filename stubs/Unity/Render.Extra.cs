// Stand-in for the engine's maths (UnityEngine.Mathf): members the rendering side of the plug-in calls.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float Atan(float f) => MathF.Atan(f);
    }
}
