/*
 * Moves and animates the skier down a run of gates. Drags shift it sideways within ±_avoidTo.x and
 * step a target rotation frame, while rotationTimer moves the shown frame one step per tick toward
 * that target. Trigger contacts with a gate's parts start jumps, automatic sidesteps, clears or
 * crashes, and report them through the SkierEvent callbacks, with _animState deciding which input
 * counts. Start must run first, since it finds the tweens and subscribes to UICamera's drag
 * events. Reaching the finish gate runs the fanfare and ends in the Finished state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SkiSpreeSkier : MonoBehaviour
{
    private UISprite _sprite;

    private SkiSpreeGate _lastGate;

    /// <summary>
    /// Gates in arrival order; onAvoidFinished drops the oldest one from the front.
    /// </summary>
    private List<SkiSpreeGate> _appearedGates;

    private List<TweenPosition> _fanfareTweens;

    private TweenPosition _avoidTween;
    /// <summary>
    /// The avoid tween's end as set in Start. Its x bounds dragging and sets the sidestep distance,
    /// with the sign chosen per gate.
    /// </summary>
    private Vector3 _avoidTo;
    /// <summary>
    /// The duration is recomputed from the Start value each time, so factors don't compound: 0.5 on
    /// a 0.4 s bounce gives 0.2 s.
    /// </summary>
    public float trackSpeed {
        set {
            _bounceTween.duration = _bounceTweenDefaultSpeed * value;
        }
    }

    private TweenPosition _bounceTween;
    private float _bounceTweenDefaultSpeed;

    private bool _finishWhenReady;

    /// <summary>
    /// Callbacks are invoked directly. Only onCrash's result is read, and false means no crash.
    /// </summary>
    public delegate bool SkierEvent(SkiSpreeGate gate);
    public SkierEvent onTurnLeft;
    public SkierEvent onTurnRight;
    public SkierEvent onCrash;
    public SkierEvent onCrashFinished;
    public SkierEvent onGateCleared;
    public SkierEvent onReachedFinishGate;

    public string _jumpFrame;
    public string _crashFrame;

    public int _fanfareFramerate;
    public string[] _fanfareFrames;
    /// <summary>
    /// Index 0 is the frame for moving left, the last index is for moving right, and
    /// _rotationDefaultFrame is for straight ahead.
    /// </summary>
    public string[] _rotationFrames;
    public int _rotationDefaultFrame;
    public float _rotationSpeed;
    
    private int _rotationFrame;
    private int _rotationTarget;
    private IEnumerator _rotationTimer;
    private float _lastDragTime;

    void Start() {
        _fanfareTweens = new List<TweenPosition>();
        _sprite = GetComponentInChildren<UISprite>();
        foreach (TweenPosition tween in GetComponentsInChildren<TweenPosition>()) {
            // Tween group 1 (equal to Forward's value) is the bounce, groups 2 and up are the
            // fanfare, and any other group is the sideways avoid tween.
            if (tween.tweenGroup == (int)AnimState.Forward) {
                _bounceTween = tween;
            } else if (tween.tweenGroup >= 2) {
                _fanfareTweens.Add(tween);
            } else {
                _avoidTween = tween;
            }
        }
        _bounceTweenDefaultSpeed = _bounceTween.duration;
        _avoidTween.from.y = transform.localPosition.y;
        _avoidTween.to.y = transform.localPosition.y;
        _avoidTo = _avoidTween.to;
        _appearedGates = new List<SkiSpreeGate>();
        _rotationTarget = _rotationFrame = _rotationDefaultFrame;
        _finishWhenReady = false;

        // These static events outlive this object, hence the removal in OnDestroy.
        UICamera.onDragStart += onDragStart;
        UICamera.onDrag += onDrag;
        UICamera.onDragEnd += onDragEnd;
    }

    /// <summary>
    /// Removing a handler that is not attached has no effect, so the handlers are removed here
    /// even if onAvoidFinished already removed them.
    /// </summary>
    void OnDestroy() {
        UICamera.onDragStart -= onDragStart;
        UICamera.onDrag -= onDrag;
        UICamera.onDragEnd -= onDragEnd;
    }

    void onDragStart(GameObject obj) {
        // A drag cancels any automatic sidestep, and a finished turn state drops back to Forward
        // so that the drag acts.
        _avoidTween.enabled = false;
        if (_animState == AnimState.LeftEnd || _animState == AnimState.RightEnd) {
            _animState = AnimState.Forward;
        }
    }

    void onDrag(GameObject obj, Vector2 delta) {
        // Drags act only in Forward, and sqrMagnitude above 10 skips tiny ones: delta (3,1) gives
        // exactly 10 and is ignored.
        if (_animState == AnimState.Forward && delta.sqrMagnitude > 10) {
            float x = Mathf.Clamp(transform.localPosition.x + delta.x, -_avoidTo.x, _avoidTo.x);

            // The target moves one step only if the clamped x changed, so pushing against an edge
            // doesn't keep turning the skier.
            if (delta.x < 0 && x < transform.localPosition.x) {
                _rotationTarget = Mathf.Max(--_rotationTarget, 0);
            }
            else if (delta.x > 0 && x > transform.localPosition.x) {
                _rotationTarget = Mathf.Min(++_rotationTarget, _rotationFrames.Length - 1);
            }

            transform.localPosition = new Vector2(x, transform.localPosition.y);
            
            if (_rotationTimer == null) {
                _rotationTimer = rotationTimer();
                StartCoroutine(_rotationTimer);
            }

            // Each drag restarts the timeout, so only the latest one can reset the target.
            if (_dragTimer != null) {
                StopCoroutine(_dragTimer);
            }
            _dragTimer = dragTimeout();
            StartCoroutine(_dragTimer);
        }
    }

    /// <summary>
    /// Frame 2 with target 5 shows 3, 4 and 5 over three ticks of _rotationSpeed seconds. While a
    /// bounce shows the jump frame, the index still advances but the sprite stays on the jump
    /// frame.
    /// </summary>
    IEnumerator rotationTimer() {
        do {
            if (_rotationTarget < _rotationFrame) {
                _rotationFrame--;
            }
            else if (_rotationTarget > _rotationFrame) {
                _rotationFrame++;
            }
            if (!_bounceTween.enabled || _sprite.spriteName != _jumpFrame) {
                _sprite.spriteName = _rotationFrames[_rotationFrame];
            }
            yield return new WaitForSeconds(_rotationSpeed);
        } while (_animState != AnimState.Clearing && _animState != AnimState.Crashing);
        // Ending in Clearing during a bounce puts the jump frame back. Nulling the field lets a
        // new coroutine start.
        if (_animState == AnimState.Clearing && _bounceTween.enabled) {
            _sprite.spriteName = _jumpFrame;
        }
        _rotationTimer = null;
    }

    private IEnumerator _dragTimer;
    public float _dragTimeout;

    /// <summary>
    /// Runs _dragTimeout seconds after the latest qualifying drag. It recenters the target when
    /// finishing is pending, or when a finger is still down in Forward while rotation is running.
    /// </summary>
    IEnumerator dragTimeout() {
        yield return new WaitForSeconds(_dragTimeout);
        if (_finishWhenReady || (_animState == AnimState.Forward && UICamera.dragCount > 0 && _rotationTimer != null)) {
            _rotationTarget = _rotationDefaultFrame;
        }
        _dragTimer = null;
    }

    /// <summary>
    /// Steers the frame from the skier's world movement while the first fanfare tween plays: left
    /// movement lowers the target, right raises it, and no movement recenters it. From tween factor
    /// 0.9 the first fanfare frame shows, then every fanfare frame plays, for example 0.1 s each at
    /// a rate of 10, before Finished.
    /// </summary>
    IEnumerator fanfareTimer() {
        _animState = AnimState.Finishing;
        Vector3 pos = transform.position;
        while (_fanfareTweens[0].enabled) {
            Vector3 delta = transform.position - pos;
            pos = transform.position;
            if (delta.x < 0) {
                _rotationTarget = Mathf.Max(--_rotationTarget, 0);
            }
            else if (delta.x > 0) {
                _rotationTarget = Mathf.Min(++_rotationTarget, _rotationFrames.Length - 1);
            }
            else {
                _rotationTarget = _rotationDefaultFrame;
            }
            if (_rotationTarget < _rotationFrame) {
                _rotationFrame--;
            }
            else if (_rotationTarget > _rotationFrame) {
                _rotationFrame++;
            }
            if (_fanfareTweens[0].tweenFactor < 0.9f) {
                _sprite.spriteName = _rotationFrames[_rotationFrame];
            }
            else {
                _sprite.spriteName = _fanfareFrames[0];
            }
            yield return new WaitForSeconds(_rotationSpeed);
        }
        for (int i = 0; i < _fanfareFrames.Length; i++) {
            _sprite.spriteName = _fanfareFrames[i];
            yield return new WaitForSeconds(1f / _fanfareFramerate);
        }
        _animState = AnimState.Finished;
    }

    void onDragEnd(GameObject obj) {
        rotateToward(_rotationDefaultFrame);
    }

    void rotateToward(int frame) {
        // Does nothing if already aimed at that frame; a running coroutine picks up the new target
        // on its next tick.
        if (_rotationTarget != frame) {
            _rotationTarget = frame;
            if (_rotationTimer == null) {
                _rotationTimer = rotationTimer();
                StartCoroutine(_rotationTimer);
            }
        }
    }

    /// <summary>
    /// Empties the gate queue and returns the avoid tween to its start; _animState and rotation are
    /// left as they are.
    /// </summary>
    public void reset() {
        _lastGate = null;
        _appearedGates.Clear();
        _avoidTween.tweenFactor = 0;
        _avoidTween.value = _avoidTween.from;
    }

    /// <summary>
    /// Acts only from LeftEnd or RightEnd: recenters the skier and resumes Forward.
    /// </summary>
    public void onTurnFinished() {
        if (_animState == AnimState.LeftEnd || _animState == AnimState.RightEnd) {
            rotateToward(_rotationDefaultFrame);
            _animState = AnimState.Forward;
        }
    }

    public void onBounceFinished() {
        if (_rotationTarget == _rotationDefaultFrame) {
            if (_animState == AnimState.Forward || _animState == AnimState.Clearing) {
                rotateToward(_rotationDefaultFrame);
            }
        }
    }

    /// <summary>
    /// Runs when a gate body is entered. It dequeues the oldest gate and drops drag input once
    /// finishing is pending and no gates remain. For a sidestep, it plays the tween back while
    /// turning toward the opposite edge frame.
    /// </summary>
    public void onAvoidFinished() {
        if (_appearedGates.Count > 0) {
            _lastGate = _appearedGates[0];
            _appearedGates.RemoveAt(0);
        }
        if (_finishWhenReady && _appearedGates.Count == 0) {
            UICamera.onDragStart -= onDragStart;
            UICamera.onDrag -= onDrag;
            UICamera.onDragEnd -= onDragEnd;
        }
        if (_animState == AnimState.LeftEnd) {
            _avoidTween.PlayReverse();
            rotateToward(_rotationFrames.Length - 1);
        }
        else if (_animState == AnimState.RightEnd) {
            _avoidTween.PlayReverse();
            rotateToward(0);
        }
        else if (_animState == AnimState.Clearing) {
            _animState = AnimState.Forward;
        }
    }

    public void onGateAppeared(SkiSpreeGate gate) {
        _appearedGates.Add(gate);
    }

    enum AnimState {
        Idle,
        Forward,
        LeftEnd,
        RightEnd,
        Crashing,
        Clearing,
        Finishing,
        Finished
    }

    /// <summary>
    /// Starts as Idle, so drags do nothing until forward() runs.
    /// </summary>
    AnimState _animState;

    void OnTriggerEnter(Collider other) {
        if (other.GetComponent<SkiSpreeFinishGate>() != null) {
            // The fanfare needs at least one tween, since fanfareTimer reads _fanfareTweens[0].
            // The other coroutines are stopped so that it alone drives the sprite.
            if (_fanfareTweens.Count > 0) {
                if (_rotationTimer != null) {
                    StopCoroutine(_rotationTimer);
                    _rotationTimer = null;
                }
                if (_dragTimer != null) {
                    StopCoroutine(_dragTimer);
                }
                onReachedFinishGate(null);
                foreach (TweenPosition tween in _fanfareTweens) {
                    tween.PlayForward();
                }
                StartCoroutine(fanfareTimer());
            }
        }
        else {
            // The contact is sorted by which part of its parent gate was hit; colliders outside
            // any gate are ignored.
            SkiSpreeGate gate = other.GetComponentInParent<SkiSpreeGate>();
            if (gate == null) {
                return;
            }
            if (other.gameObject == gate._mogul.gameObject) {
                // A mogul hit is ignored while a bounce plays; with the gate on the right, it
                // reports onTurnLeft.
                if (!_bounceTween.enabled) {
                    _bounceTween.ResetToBeginning();
                    _bounceTween.PlayForward();
                    if (!gate.isOnLeft) {
                        onTurnLeft(gate);
                    }
                    else {
                        onTurnRight(gate);
                    }
                    // With no finger down, the skier sidesteps on its own: a gate on the left with
                    // _avoidTo.x 200 gives RightEnd and an end x of 200. While dragging, Forward
                    // becomes Clearing until the gate body is reached.
                    if (UICamera.dragCount == 0) {
                        _animState = gate.isOnLeft ? AnimState.RightEnd : AnimState.LeftEnd;
                        _avoidTween.to.x = _avoidTo.x * (gate.isOnLeft ? 1 : -1);
                        _avoidTween.tweenFactor = 1;
                        _sprite.spriteName = _jumpFrame;
                    }
                    else if (_animState == AnimState.Forward) {
                        _animState = AnimState.Clearing;
                    }
                    // Once this gate is jumped or passed, its hazzards can't cause a crash; Start
                    // re-enables them.
                    foreach (UISprite hazzard in gate._hazzards) {
                        hazzard.collider.enabled = false;
                    }
                }
            }
            else if (gate.gameObject == other.gameObject) {
                // Entering the gate's own collider ends a crash and counts the gate as cleared.
                if (_animState == AnimState.Crashing) {
                    _animState = AnimState.Idle;
                    onCrashFinished(gate);
                }
                onAvoidFinished();
                onGateCleared(gate);
            }
            else if (gate._gate.gameObject == other.gameObject) {
                // The sidestep goes toward the gate's side: a gate on the left gives LeftEnd and
                // an end x of -200 for _avoidTo.x 200.
                if (gate.isOnLeft) {
                    onTurnLeft(gate);
                }
                else {
                    onTurnRight(gate);
                }
                if (UICamera.dragCount == 0) {
                    _animState = gate.isOnLeft ? AnimState.LeftEnd : AnimState.RightEnd;
                    _avoidTween.to.x = _avoidTo.x * (gate.isOnLeft ? -1 : 1);
                    _avoidTween.tweenFactor = 1;
                }
                else if (_animState == AnimState.Forward) {
                    _animState = AnimState.Clearing;
                }
                foreach (UISprite hazzard in gate._hazzards) {
                    hazzard.collider.enabled = false;
                }
            }
            else if (_animState == AnimState.Forward) {
                if (onCrash(gate)) {
                    gate._gate.collider.enabled = false;
                    gate._mogul.collider.enabled = false;
                    _sprite.spriteName = _crashFrame;
                    _animState = AnimState.Crashing;
                }
            }
        }
    }

    /// <summary>
    /// Acts only from Idle or Finished; in any other state it does nothing.
    /// </summary>
    public void forward() {
        if (_animState == AnimState.Idle || _animState == AnimState.Finished) {
            _animState = AnimState.Forward;
            _sprite.spriteName = _rotationFrames[_rotationDefaultFrame];
            _rotationFrame = _rotationDefaultFrame;
        }
    }

    public void finishWhenReady() {
        _finishWhenReady = true;
    }

    public bool isFinshed {
        get {
            return _animState == AnimState.Finished;
        }
    }
}
