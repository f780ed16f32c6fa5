using UnityEngine;

/// <summary>
/// The app's launch component. It listens for the platform opening, so that a TowerGame made later can still
/// handle an opening that came before it.
/// </summary>
public class Launch : MonoBehaviour
{
    public bool PlatformOpenedDuringLaunch { get; private set; }

    private void OnEnable()
    {
        AppRuntimesEvents.OnPlatformOpen += PlatformOpened;
    }

    private void OnDisable()
    {
        AppRuntimesEvents.OnPlatformOpen -= PlatformOpened;
    }

    private void PlatformOpened()
    {
        PlatformOpenedDuringLaunch = true;
    }
}
