/*
 * Holds one gate's sprites: the gate, the mogul, the shape and the hazzards. Start re-enables the
 * colliders that a skier switches off when passing, and leaves one random hazzard active. isOnLeft
 * swaps the gate and mogul positions, and touching a SkiSpreeGateTrigger raises onGateAppear.
 */
using UnityEngine;

public class SkiSpreeGate : MonoBehaviour
{
    public UISprite _gate;
    public UISprite _shape;
    public UISprite _mogul;
    public UISprite[] _hazzards;

    private TweenAlpha _alphaTween;

    public delegate void GateEvent(SkiSpreeGate gate);
    public GateEvent onGateAppear;

    void Start() {
        _alphaTween = _gate.GetComponent<TweenAlpha>();
        // A gate reused from the pool gets back the colliders switched off when it was passed.
        _gate.collider.enabled = true;
        _mogul.collider.enabled = true;

        // Integer Random.Range excludes its maximum, so with three hazzards the pick is 0, 1 or 2,
        // and only that one stays shown.
        int activeHazzard = Random.Range(0, _hazzards.Length);

        for (int i = 0; i < _hazzards.Length; i++) {
            _hazzards[i].gameObject.SetActive(i == activeHazzard);
            _hazzards[i].collider.enabled = true;
        }
    }

    public bool isOnLeft {
        get {
            // Left means the gate sits left of the mogul.
            return _gate.transform.localPosition.x < _mogul.transform.localPosition.x;
        }

        set {
            // Swaps only when the side changes, and gives the gate the smaller x for left: gate at
            // 50 and mogul at -50, set to true, gives the gate -50 and the mogul 50.
            if (value != isOnLeft) {
                float min = Mathf.Min(_gate.transform.localPosition.x, _mogul.transform.localPosition.x);
                float max = Mathf.Max(_gate.transform.localPosition.x, _mogul.transform.localPosition.x);

                _gate.transform.localPosition = new Vector2(value ? min : max, _gate.transform.localPosition.y);
                _mogul.transform.localPosition = new Vector2(value ? max : min, _mogul.transform.localPosition.y);
            }
        }
    }

    public int size {
        get {
            return _shape.width;
        }

        set {
            _shape.width = value;
            _shape.height = value;
        }
    }

    public string shape {
        get {
            return _shape.spriteName;
        }

        set {
            _shape.spriteName = value;
        }
    }

    public Color color {
        get {
            return _shape.color;
        }

        set {
            _shape.color = value;
        }
    }

    void OnTriggerEnter(Collider other) {
        if (other.GetComponent<SkiSpreeGateTrigger>() != null) {
            onGateAppear(this);
        }
    }
}
