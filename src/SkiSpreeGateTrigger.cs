/*
 * Marker component; a gate raises onGateAppear when it touches a collider that carries it.
 */
using UnityEngine;

public class SkiSpreeGateTrigger : MonoBehaviour
{
}
