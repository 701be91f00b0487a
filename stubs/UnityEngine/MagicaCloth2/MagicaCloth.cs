// Stands in for MagicaCloth2's cloth component, its manager and its update timing: no cloth is
// simulated; the component can be switched on and off and the manager keeps the update location.
using UnityEngine;

namespace MagicaCloth2;

public class MagicaCloth : Behaviour
{
    // Nothing is simulated, so there is no state to restart.
    public void ResetCloth(bool keepPose = false)
    {
    }
}

public class TimeManager
{
    public enum UpdateLocation
    {
        BeforeLateUpdate,
        AfterLateUpdate
    }
}

public static class MagicaManager
{
    private static TimeManager.UpdateLocation location;

    // The stand-in engine is always playing.
    public static bool IsPlaying() => true;

    public static TimeManager.UpdateLocation GetUpdateLocation() => location;

    public static void SetUpdateLocation(TimeManager.UpdateLocation updateLocation) => location = updateLocation;
}
