using UnityEngine;

namespace RalveDor.Models
{
    /// <summary>
    /// A turret barrel (LaunchPosition1, LaunchPosition2, ...) with the effect templates played when it fires.
    /// </summary>
    public class Barrel
    {
        public Barrel(GameObject thisBarrelGameObject, GameObject launchEffectGameObject, GameObject launchAudioGameObject)
        {
            ThisBarrelGameObject = thisBarrelGameObject;
            LaunchEffectGameObject = launchEffectGameObject;
            LaunchAudioGameObject = launchAudioGameObject;
        }

        public GameObject ThisBarrelGameObject { get; }
        public GameObject LaunchEffectGameObject { get; }
        public GameObject LaunchAudioGameObject { get; }
    }
}
