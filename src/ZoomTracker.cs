/*
 * Implements Vuforia's trackable-state callback, but each handler body is empty, so tracking
 * changes do nothing.
 */
using Vuforia;
using UnityEngine;

public class ZoomTracker : MonoBehaviour, ITrackableEventHandler
{
    public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
    {
    }

    void OnTrackingFound()
    {
    }

    void OnTrackingLost()
    {
    }
}
