using UnityEngine;

/// <summary>
/// Acts as a grab zone: its trigger collider records which bags are inside, and a press scores
/// those bags through BagSnag. A press takes every wanted bag in the zone as correct, or, if none
/// is wanted, every bag in the zone as incorrect. It also shows a short grab pose, and it fades out
/// and releases its bags when deactivated.
/// </summary>
public class Handler : MonoBehaviour
{
    public int          _index;
    private UISprite    _circle;
    private UISprite    _guy;

    private TweenAlpha  _bagTween;

    /// <summary>
    /// Holds the bags currently inside the trigger. Bags leave it on trigger exit, when they are
    /// destroyed, and when this handler is deactivated.
    /// </summary>
    private System.Collections.Generic.HashSet<Bag>    _bags;
    private SphereCollider                              _collider;

    private string      _idleAnim;
    private string      _grabAnim;

    public BagSnag  bagSnag
    {
        get
        {
            return FindObjectOfType<BagSnag>();
        }
    }

    public bool     active
    {
        get
        {
            return gameObject.activeSelf;
        }
        set
        {
            gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// Each bag is told about the handler, so that destroying it later can call OnBagExit.
    /// </summary>
    private void OnTriggerEnter(Collider collidee)
    {
        Bag     bag = collidee.gameObject.GetComponent<Bag>();
        if (bag != null)
        {
            bag.OnEnterHandler(this);
            OnBagEnter(bag);
        }
    }

    private void OnTriggerExit(Collider collidee)
    {
        Bag     bag = collidee.gameObject.GetComponent<Bag>();
        if (bag != null)
        {
            bag.OnExitHandler(this);
            OnBagExit(bag);
        }
    }

    public void OnBagEnter(Bag bag)
    {
        _bags.Add(bag);
    }

    public void OnBagExit(Bag bag)
    {
        _bags.Remove(bag);
    }

    /// <summary>
    /// Bags are copied into two lists first because scoring destroys each bag, and that removes it
    /// from _bags.
    /// </summary>
    public void OnPress(bool down)
    {
        if (down)
        {
            if (_bags.Count > 0)
            {
                System.Collections.Generic.List<Bag>    activeBags = new System.Collections.Generic.List<Bag>();
                System.Collections.Generic.List<Bag>    inactiveBags = new System.Collections.Generic.List<Bag>();

                foreach (Bag bag in _bags)
                {
                    if (bag != null)
                    {
                        // Bags are split by whether their type is wanted right now, so a type
                        // still waiting to switch counts by its current flag.
                        if (bagSnag.BagTypeIsActive(bag.type))
                        {
                            activeBags.Add(bag);
                        }
                        else
                        {
                            inactiveBags.Add(bag);
                        }
                    }
                }

                if (activeBags.Count > 0)
                {
                    for (int x = 0; x < activeBags.Count; x++)
                    {
                        if (activeBags[x] != null)
                        {
                            bagSnag.OnCorrectBag(activeBags[x]);
                        }
                    }
                }
                else
                {
                    for (int x = 0; x < inactiveBags.Count; x++)
                    {
                        if (inactiveBags[x] != null)
                        {
                            bagSnag.OnIncorrectBag(inactiveBags[x]);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restarts the bag tween and shows the grab sprite, which Update reverts after kGrabTime, 0.5
    /// s.
    /// </summary>
    public void OnCorrectChoice()
    {
        _bagTween.ResetToBeginning();
        _bagTween.PlayForward();

        _guy.spriteName = _grabAnim;
        _timeToRevertGrabAnim = Time.time + kGrabTime;
    }

    public void OnIncorrectChoice()
    {
        _guy.spriteName = _grabAnim;
        _timeToRevertGrabAnim = Time.time + kGrabTime;
    }

    public void OnActivate(float scale)
    {
        gameObject.SetActive(true);

        _deactivateTime = 0;

        TweenAlpha.Begin(gameObject, kFadeTime, 1);
        
        // The ring sprite and the collider are scaled together, so the visible circle matches the
        // grab area.
        _circle.transform.localScale = new Vector3(scale, scale, 1);
        _collider.transform.localScale = new Vector3(scale, scale, 1);
    }

    public void OnDeactivate()
    {
        if (!gameObject.activeSelf)
        {
            return;
        }

        TweenAlpha.Begin(gameObject, kFadeTime, 0);
        _deactivateTime = Time.time + kFadeTime;
    }

    private void Start()
    {
        _bags = new System.Collections.Generic.HashSet<Bag>();
        
        UISprite[]      sprites = GetComponentsInChildren<UISprite>();

        // Relies on the child sprite order: ring, person, then the bag sprite that carries the
        // TweenAlpha.
        _circle = sprites[0];
        _guy = sprites[1];

        _bagTween = sprites[2].GetComponent<TweenAlpha>();

        _collider = GetComponentInChildren<SphereCollider>();

        // The sprite names come from _index: an index of 2 gives "Person_02" and "PersonGrab_02".
        _idleAnim = "Person_0" + _index;
        _grabAnim = "PersonGrab_0" + _index;

        _guy.spriteName = _idleAnim;

        _deactivateTime = 0;

        // The handler starts disabled until OnActivate.
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (_timeToRevertGrabAnim > 0 && Time.time >= _timeToRevertGrabAnim)
        {
            _timeToRevertGrabAnim = 0;
            _guy.spriteName = _idleAnim;
        }

        // When the fade-out ends, each held bag forgets this handler before the set is cleared, so
        // later destruction of those bags does not call back here.
        if (_deactivateTime > 0 && Time.time >= _deactivateTime)
        {
            _deactivateTime = 0;

            foreach (Bag bag in _bags)
            {
                bag.OnExitHandler(this);
            }

            _bags.Clear();

            gameObject.SetActive(false);
        }
    }

    private const float kGrabTime = 0.5f;
    private const float kFadeTime = 0.25f;

    private float _timeToRevertGrabAnim;
    private float _deactivateTime;
}
