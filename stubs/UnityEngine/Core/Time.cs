// Stands in for Unity's Time: game time that EngineLoop advances by Time.captureDeltaTime per frame
// (1/50 s unless set), scaled by timeScale, with fixed steps of fixedDeltaTime.
namespace UnityEngine;

public static class Time
{
    private static double fixedNow;
    private static double unscaledNow;
    private static float frameDelta;
    private static float frameUnscaled;
    private static bool inFixedStep;

    /// The scaled time of the current frame, kept in double so fixed steps stay in step with it.
    internal static double EngineTime { get; private set; }

    /// The length of each frame EngineLoop runs (real time; scaled by timeScale).
    public static float captureDeltaTime { get; set; } = 0.02f;

    public static float timeScale { get; set; } = 1f;

    public static float fixedDeltaTime { get; set; } = 0.02f;

    /// Inside a fixed step, the fixed step's time and length, as in Unity.
    public static float time => (float)(inFixedStep ? fixedNow : EngineTime);

    public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;

    public static float fixedTime => (float)fixedNow;

    public static float unscaledTime => (float)unscaledNow;

    public static float unscaledDeltaTime => frameUnscaled;

    public static float timeSinceLevelLoad => time;

    public static float realtimeSinceStartup => (float)unscaledNow;

    public static int frameCount { get; private set; }

    internal static void EngineBeginFrame()
    {
        frameCount++;
        frameUnscaled = captureDeltaTime;
        frameDelta = frameUnscaled * timeScale;
        EngineTime += frameDelta;
        unscaledNow += frameUnscaled;
    }

    /// Starts the next fixed step if one is due by the frame's time.
    internal static bool EngineFixedDue()
    {
        if (fixedNow + fixedDeltaTime > EngineTime + 1e-6) return false;
        fixedNow += fixedDeltaTime;
        inFixedStep = true;
        return true;
    }

    internal static void EngineEndFixed() => inFixedStep = false;

    internal static void EngineReset()
    {
        EngineTime = fixedNow = unscaledNow = 0;
        frameDelta = frameUnscaled = 0f;
        inFixedStep = false;
        frameCount = 0;
        captureDeltaTime = fixedDeltaTime = 0.02f;
        timeScale = 1f;
    }
}
