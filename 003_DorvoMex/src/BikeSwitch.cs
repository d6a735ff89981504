/*
 * Gives control to one bike in Bikes, chosen by its array position, and turns control off for the
 * others. The chosen bike also becomes the BikeCamera's target, with its view settings and rider
 * copied over.
 */
using UnityEngine;

public class BikeSwitch : MonoBehaviour
{
    public Transform[] Bikes;
    public Transform MyCamera;

    public void CurrentBikeActive(int current)
    {
        int index = 0;
        foreach (Transform bike in Bikes)
        {

            // An index outside the array matches no bike, so every bike loses control and the
            // camera keeps its old target.
            if (current == index)
            {

                MyCamera.GetComponent<BikeCamera>().target = bike;
                MyCamera.GetComponent<BikeCamera>().Switch = 0;
                MyCamera.GetComponent<BikeCamera>().cameraSwitchView = bike.GetComponent<BikeControl>().bikeSetting.cameraSwitchView;
                MyCamera.GetComponent<BikeCamera>().BikerMan = bike.GetComponent<BikeControl>().bikeSetting.bikerMan;
                bike.GetComponent<BikeControl>().activeControl = true;
            }
            else
            {
                bike.GetComponent<BikeControl>().activeControl = false;
            }
            index++;
        }
    }
}
