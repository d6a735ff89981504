// Stand-in for the bike asset's BikeControl and BikeCamera: the bike rides straight ahead at the
// speed the game hands it, and the camera keeps the target and the views it is given.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BikeControl : MonoBehaviour
{
    [Serializable]
    public class BikeSetting
    {
        public List<Transform> cameraSwitchView = new List<Transform>();
        public Transform bikerMan;
    }

    public BikeSetting bikeSetting = new BikeSetting();

    /// <summary>Only the rider's own bikes are moved.</summary>
    public bool activeControl;

    /// <summary>A stopped bike stays where it is whatever speed it is given.</summary>
    public bool Stopped;

    /// <summary>km/h, as the device reports it.</summary>
    public float deviceSpeed;

    public float cad;

    public float throttle;

    public void ChangeBikeData(float throttle, float speed, float cadence)
    {
        this.throttle = throttle;
        deviceSpeed = speed;
        cad = cadence;
    }

    void Update()
    {
        if (activeControl && !Stopped)
        {
            transform.position += transform.forward * (deviceSpeed / 3.6f * Time.deltaTime);
        }
    }
}

public class BikeCamera : MonoBehaviour
{
    public Transform target;

    /// <summary>0 is the chase view behind the target; n uses cameraSwitchView[n - 1].</summary>
    public int Switch;

    public List<Transform> cameraSwitchView = new List<Transform>();

    public Transform BikerMan;

    /// <summary>Takes the views and rider of the new target's bike and goes back to the chase view.</summary>
    public void setPlayerCamera()
    {
        Switch = 0;
        BikeControl bike = target == null ? null : target.GetComponent<BikeControl>();
        if (bike != null)
        {
            cameraSwitchView = bike.bikeSetting.cameraSwitchView;
            BikerMan = bike.bikeSetting.bikerMan;
        }
    }
}
