/*
 * Marker component that the skier's trigger checks for to start the finish sequence.
 */
using UnityEngine;

public class SkiSpreeFinishGate : MonoBehaviour
{
}
